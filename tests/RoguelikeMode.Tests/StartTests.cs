/*
 * The mod starts through the loader (or, when a critical game member or
 * patch is missing, disables itself and stays off the menu) and adds its entry to the main menu, whose
 * own buttons give way while a mod screen is open. The mod starts once per process, so the disabled
 * start runs the program itself in a child process, with a startup hook taking away what a game update
 * would.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HarmonyLib;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsAndOpensTheHomeScreen()
        {
            Harness game = new Harness();
            Assert.Contains("Roguelike Mode 1.0.1 (release build); Unity ", Harness.BootLog);
            Assert.Contains("Initialized: 51/51 patches, 13/13 game members.", Harness.BootLog);

            // ROGUELIKE stands right after Campaign.
            Assert.Matches(@"\] Campaign\n\[\d+\] ROGUELIKE\n", game.Run("ui"));

            game.Run("click ROGUELIKE");
            Assert.Contains("NEW GAME", game.Run("ui"));
        }

        [Fact]
        public void MissingCriticalPartsDisableTheMode()
        {
            string dir = Path.Combine(Path.GetTempPath(), "roguelike-tests", Guid.NewGuid().ToString("N"));
            string member = RunProgram(dir, "ui\nclick ROGUELIKE\nui\n", "m_playerWonMatch");
            Assert.Contains("Roguelike Mode disabled: game member(s) not found: CampaignGameMode.m_playerWonMatch", member);
            Assert.Contains("Initialized (mode disabled): 51/51 patches, 12/13 game members.", member);
            Assert.Contains("] Campaign", member);
            Assert.DoesNotContain("] ROGUELIKE", member);
            Assert.Single(Regex.Matches(member, "Roguelike Mode is disabled \\(game member"));

            string patch = RunProgram(dir, "ui\n", "FactionBarPatch");
            Assert.Contains("Roguelike Mode disabled: critical patch(es) failed to apply: FactionBarPatch", patch);
            Assert.Contains("Initialized (mode disabled): 50/51 patches, 13/13 game members.", patch);
            Assert.DoesNotContain("] ROGUELIKE", patch);
        }

        [Fact]
        public void ModScreensHideTheMenuAndCloseOnBack()
        {
            Harness game = new Harness();
            game.Run("back");
            Assert.Contains("] Campaign", game.Run("ui"));

            game.Run("click ROGUELIKE");
            string home = game.Run("ui");
            Assert.Contains("NEW GAME", home);
            Assert.DoesNotContain("] Campaign", home);
            Assert.DoesNotContain("] Quit", home);

            game.Run("click COLLECTION");
            Assert.DoesNotContain("] Campaign", game.Run("ui"));
            game.Run("back");
            home = game.Run("ui");
            Assert.Contains("NEW GAME", home);
            Assert.DoesNotContain("] Campaign", home);

            game.Run("back");
            string menu = game.Run("ui");
            Assert.DoesNotContain("NEW GAME", menu);
            Assert.Contains("] Campaign", menu);
            Assert.Contains("] Quit", menu);
        }

        // Runs the program as a player starts it, on a data folder with the commands as its input, and returns
        // all it wrote. broken names a game member or patch class that the startup hook takes away; midway runs
        // once the commands are done, before the commands in after.
        internal static string RunProgram(string dataDir, string commands, string broken = null, Action midway = null, string after = "")
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", dataDir }) start.ArgumentList.Add(arg);
            if (broken != null)
            {
                start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
                start.Environment["ROGUELIKE_TEST_BROKEN"] = broken;
            }
            using Process program = Process.Start(start);
            Task<string> errors = program.StandardError.ReadToEndAsync();
            // The program answers the unknown command "sync" once it has run every command before it.
            program.StandardInput.Write(commands + "sync\n");
            program.StandardInput.Flush();
            StringBuilder output = new StringBuilder();
            for (string line; (line = program.StandardOutput.ReadLine()) != null && line != "Unknown command: sync";) output.AppendLine(line);
            midway?.Invoke();
            program.StandardInput.Write(after);
            program.StandardInput.Close();
            output.Append(program.StandardOutput.ReadToEnd());
            program.WaitForExit();
            return output + errors.Result;
        }
    }
}

// Loaded into the child program before its Main (DOTNET_STARTUP_HOOKS) and stands in for a game update: the member
// named by ROGUELIKE_TEST_BROKEN is reported missing through the mod's own Simulated seam, or the patch class of
// that name fails to apply.
internal static class StartupHook
{
    private static readonly string Broken = Environment.GetEnvironmentVariable("ROGUELIKE_TEST_BROKEN");

    public static void Initialize()
    {
        Harmony harmony = new Harmony("roguelikemode.tests.broken");
        harmony.Patch(AccessTools.Method(typeof(RoguelikeMode.GameSurface), "Simulated"),
            postfix: new HarmonyMethod(typeof(StartupHook), nameof(Missing)));
        harmony.Patch(AccessTools.Method(typeof(Harmony), nameof(Harmony.CreateClassProcessor), new[] { typeof(Type) }),
            prefix: new HarmonyMethod(typeof(StartupHook), nameof(Fail)));
    }

    private static void Missing(string name, ref bool __result) => __result |= name == Broken;

    private static void Fail(Type type)
    {
        if (type.Name == Broken) throw new MissingMethodException(type.Name + " has no target in this game build");
    }
}
