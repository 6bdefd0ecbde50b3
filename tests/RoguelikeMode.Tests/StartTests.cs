/* Job 1 and 2 of the program: the mod starts through the loader and adds its entry to the main menu. */
using Xunit;

namespace RoguelikeMode.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsAndOpensTheHomeScreen()
        {
            Harness game = new Harness();
            Assert.Contains("Initialized: 51/51 patches, 13/13 game members.", Harness.BootLog);

            string menu = game.Run("ui");
            Assert.Contains("] Campaign", menu);
            Assert.Contains("] ROGUELIKE", menu);

            game.Run("click ROGUELIKE");
            Assert.Contains("NEW GAME", game.Run("ui"));
        }
    }
}
