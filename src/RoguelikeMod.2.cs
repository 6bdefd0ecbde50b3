/*
 * Sets up the mod once. It creates the persistent coroutine host, applies the Harmony patches and
 * checks that the game members it needs exist; if a critical patch failed or a member is missing,
 * the mode is marked disabled with a logged reason. Setup still finishes after that, subscribing
 * to scene loads and initializing the flow. When the main menu loads, it resets battle-bound state
 * and starts menu injection. When the battle scene loads, it starts coin harvesting and, if a
 * battle was active, re-hooks the battle two frames later.
 */
using HarmonyLib;
using RoguelikeMode.Roguelike.Patches;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoguelikeMode.Roguelike
{
    /// <summary>Mod bootstrap and global wiring.</summary>
    public static class RoguelikeMod
    {
        /// <summary>
        /// The single Harmony instance that applies every patch. It is assigned once, in
        /// Initialize.
        /// </summary>
        public static Harmony Harmony { get; private set; }

        /// <summary>True when the mod is too broken to run.</summary>
        public static bool Disabled { get; private set; }
        public static string DisabledReason { get; private set; }

        /// <summary>
        /// Guards Initialize so a repeated call does not patch twice or subscribe the scene handler
        /// twice.
        /// </summary>
        private static bool initialized;

        /// <summary>The game build (its SHA resource) this release was tested against.</summary>
        public const string TestedGameBuild = "1.1.8.7cc9a4d8bb0";

        /// <summary>
        /// The build details are logged only at the first main menu load in each process.
        /// </summary>
        private static bool gameBuildLogged;

        /// <summary>
        /// Only one reason is kept, and nothing in this class clears Disabled once it has been set.
        /// </summary>
        private static void Disable(string reason)
        {
            Disabled = true;
            DisabledReason = reason;
            Log.Error($"Roguelike Mode disabled: {reason}");
        }

        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;

            // The runner has to exist before OnSceneLoaded starts coroutines on it.
            RoguelikeRunner.Ensure();
            Harmony = new Harmony("nornerix.tabs.roguelikemode");
            PatchRegistry.ApplyAll(Harmony);

            // Validation runs even after patch failures, but a patch failure takes priority as the
            // stored reason.
            var missingMembers = GameSurface.Validate();

            if (PatchRegistry.CriticalFailures.Count > 0)
                Disable("critical patch(es) failed to apply: " + string.Join(", ", PatchRegistry.CriticalFailures.ToArray()));
            else if (missingMembers.Count > 0)
                Disable("game member(s) not found: " + string.Join(", ", missingMembers.ToArray()));

            // The handler is subscribed even when the mode is disabled.
            SceneManager.sceneLoaded += OnSceneLoaded;
            RoguelikeFlow.Initialize();

            Log.Info(Disabled ? "Initialized (mode disabled)." : "Initialized.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MainMenu")
            {
                // Back in the menu: the battle is over, so everything keyed to it is reset.
                RoguelikeState.BattleActive = false;
                RoguelikeState.CurrentLevelAsset = null;
                SpeedIncentiveTimer.Clear();
                MenuVisibility.ResetForNewScene();
                LogGameBuildOnce();
                // Without a runner there is nothing to host the coroutine, so menu injection is
                // skipped.
                if (RoguelikeRunner.Instance != null)
                    RoguelikeRunner.Instance.StartCoroutine(RoguelikeMenuInjector.InjectAfterSceneLoad());
            }
            else if (scene.name == "GameScene" && RoguelikeRunner.Instance != null)
            {
                RoguelikeRunner.Instance.StartCoroutine(CoinHud.HarvestFromBattle());
                // We may have resumed an in-battle save: re-arm the interception for the running battle.
                if (RoguelikeState.BattleActive)
                    RoguelikeRunner.Instance.StartCoroutine(HookBattleSceneSoon());
            }
        }

        private static void LogGameBuildOnce()
        {
            if (gameBuildLogged) return;
            gameBuildLogged = true;

            string sha = null;
            string contentDb = null;
            try
            {
                // Each lookup has its own try block, so a failure in one still lets the other
                // value be logged, and a missing value shows as "?".
                var shaAsset = Resources.Load<TextAsset>("SHA");
                if (shaAsset != null) sha = shaAsset.text.Trim();
            }
            catch (System.Exception) { }
            try { contentDb = DM.ContentDatabase.Instance().GetVersion(); }
            catch (System.Exception) { }

            Log.Info($"Game build {sha ?? "?"}, content database {contentDb ?? "?"} (tested against {TestedGameBuild})");
            // Warns only when the SHA was read and differs from the tested build; an unreadable
            // SHA does not trigger a warning.
            if (sha != null && sha != TestedGameBuild)
                Log.Warn("This game build differs from the one Roguelike Mode 1.0.1 was tested against; if anything misbehaves, check for a mod update.");
        }

        private static System.Collections.IEnumerator HookBattleSceneSoon()
        {
            // Two frames: the scene's objects register themselves in Start().
            yield return null;
            yield return null;
            // BattleActive is checked again because it can be cleared during the two waited
            // frames, for example by a return to the main menu.
            if (RoguelikeState.BattleActive) RoguelikeBattleController.HookBattleScene();
        }
    }
}
