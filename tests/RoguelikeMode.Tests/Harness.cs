/*
 * Test harness: boots the program in-process once per test process (the mod keeps static state), then
 * gives each test a fresh data folder, the main menu and an interpreter whose output, together with the
 * mod's log on the console, the test reads.
 */
using System;
using System.IO;
using System.Reflection;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoguelikeMode.Tests
{
    public sealed class Harness
    {
        private static string bootLog;
        private readonly StringWriter output = new StringWriter();

        // What the program wrote while booting, the mod's start-up lines among them.
        public static string BootLog => bootLog;
        public string DataDir { get; }
        public Interpreter Player { get; }
        public string Output => output.ToString();

        public Harness()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "roguelike-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            if (bootLog == null)
            {
                StringWriter boot = new StringWriter();
                Console.SetOut(boot);
                Console.SetError(boot);
                Program.Boot(DataDir);
                bootLog = boot.ToString();
            }
            else
            {
                Restart(DataDir);
            }
            Console.SetOut(output);
            Console.SetError(output);
            Player = new Interpreter(output);
        }

        // Stands in for quitting and starting the program again on a data folder: the engine keeps
        // running (a reset would end the mod's objects), the mod forgets the files it has loaded and
        // reads them again, as its start does, and the main menu loads.
        public static void Restart(string dataDir)
        {
            typeof(Application).GetProperty("persistentDataPath").SetValue(null, dataDir);
            foreach (Type store in new[] { typeof(RoguelikeMode.Roguelike.CollectionStore), typeof(RoguelikeMode.Roguelike.ConfigStore) })
            {
                store.GetField("data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            RoguelikeMode.Roguelike.RoguelikeFlow.Initialize();
            SceneManager.LoadScene("MainMenu");
            Interpreter.RunFor(Interpreter.SettleSeconds);
        }

        // Runs one command and returns what it wrote.
        public string Run(string line)
        {
            int start = output.GetStringBuilder().Length;
            Player.Execute(line);
            return output.ToString().Substring(start);
        }
    }
}
