/* Job 11: the deck. */
using System.IO;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class DeckTests
    {
        [Fact]
        public void Scratch()
        {
            if (System.Environment.GetEnvironmentVariable("JB_SCRATCH") == null) return;
            Harness game = new Harness();
            foreach (string l in File.ReadAllLines("/tmp/jb/cmds.txt")) File.AppendAllText("/tmp/jb/out2.txt", "> " + l + "\n" + game.Run(l));
            File.WriteAllText("/tmp/jb/dir.txt", game.DataDir);
        }
    }
}
