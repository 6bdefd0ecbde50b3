/*
 * Stand-in for the game's executable: boots the engine stand-in, registers the game's scenes, loads the
 * mod through the stand-in loader, opens the main menu and then reads the player's commands from
 * standard input, one a line, until EOF or quit.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static string DefaultDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".roguelikemode-host");

        // Shared by Main and the tests: the engine, the game, the mod, then the main menu.
        public static void Boot(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            EngineHost.Boot(dataDir);
            GameHost.Register();
            Chainloader.LoadPlugins(typeof(RoguelikeMode.Launcher).Assembly);
            SceneManager.LoadScene("MainMenu");
            Interpreter.RunFor(Interpreter.SettleSeconds);
        }

        public static int Main(string[] args)
        {
            string dataDir = DefaultDataDir;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") dataDir = Path.GetFullPath(args[i + 1]);
            }
            Boot(dataDir);
            Interpreter interpreter = new Interpreter(Console.Out);
            Console.Out.WriteLine("Data folder: " + dataDir + ". Commands: ui, click, rclick, hover, type, scroll, back, key, wait, place, unplace, fight, quit.");
            string line;
            while (!interpreter.Finished && (line = Console.ReadLine()) != null)
            {
                interpreter.Execute(line);
            }
            // End of input closes the game as its window would.
            if (!interpreter.Finished) interpreter.Execute("quit");
            return 0;
        }
    }
}
