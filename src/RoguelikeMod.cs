/*
 * Starts the mod once and then reacts to scene loads. Initialize turns any exception thrown during
 * start-up into a disabled mode and keeps the reason. InitializeCore creates the persistent
 * runner, applies the patches and checks game members, and disables the mode if a critical patch
 * or a member is missing. Even when disabled, it still hooks scene loads and sets up the flow. On
 * the main menu it resets battle state and caches and injects the menu; in the battle scene it
 * wires the battle two frames later if one is active. RoguelikeRunner drives the per-frame ticks
 * and saves the collection on quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DM;
using HarmonyLib;
using Newtonsoft.Json;
using RoguelikeMode.Roguelike.Patches;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoguelikeMode.Roguelike
{
    public static class RoguelikeMod
    {
        private static bool initialized;
        public const string TestedGameBuild = "1.1.8.7cc9a4d8bb0";

        private static bool gameBuildLogged;

        /// <summary>
        /// Only Disable sets this, and always to true, so once disabled the mode stays disabled for
        /// the rest of the process.
        /// </summary>
        public static bool Disabled { get; private set; }

        public static string DisabledReason { get; private set; }

        private static void Disable(string reason)
        {
            Disabled = true;
            DisabledReason = reason;
            Log.Error("Roguelike Mode disabled: " + reason);
        }

        public static void Initialize()
        {
            if (initialized) { return; }
            // The flag is set before InitializeCore runs, so a start-up that throws is never
            // retried on a later call.
            initialized = true;
            try
            {
                InitializeCore();
            }
            catch (Exception e)
            {
                Disable("start-up failed: " + e);
            }
        }

        private static void InitializeCore()
        {
            // The runner has to exist before any scene-load handler tries to start a coroutine on
            // it.
            RoguelikeRunner.Ensure();

            PatchRegistry.ApplyAll(new Harmony("nornerix.tabs.roguelikemode"));
            List<string> missingMembers = GameSurface.Validate();
            // Patch failures are checked before missing members, and only one reason is kept.
            // Start-up carries on in both cases, so the scene hook and the summary log still run.
            if (PatchRegistry.CriticalFailures.Count > 0)
            {
                Disable("critical patch(es) failed to apply: " + string.Join(", ", PatchRegistry.CriticalFailures));
            }
            else if (missingMembers.Count > 0)
            {
                Disable("game member(s) not found: " + string.Join(", ", missingMembers.ToArray()));
            }
            SceneManager.sceneLoaded += OnSceneLoaded;
            RoguelikeFlow.Initialize();

            Log.Info(
                (Disabled ? "Initialized (mode disabled): " : "Initialized: ")
                + PatchRegistry.Applied + "/" + PatchRegistry.Total
                + " patches, " + GameSurface.Found + "/" + GameSurface.Total
                + " game members.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // Every return to the menu clears battle-scoped state and invalidates the cached
                // lookups before the menu is injected.
                if (scene.name == "MainMenu")
                {
                    RoguelikeState.ResetBattleState();
                    CardPools.InvalidateCaches();
                    LevelPool.InvalidateCaches();
                    FactionLookup.InvalidateCaches();
                    FactionBonusRules.InvalidateCaches();
                    MenuVisibility.ResetForNewScene();
                    LogGameBuildOnce();
                    // Coroutines need the runner; without it the menu injection is skipped.
                    if (RoguelikeRunner.Instance != null)
                    {
                        RoguelikeRunner.Instance.StartCoroutine(RoguelikeMenuInjector.InjectAfterSceneLoad());
                    }
                }
                else if (scene.name == "GameScene" && RoguelikeRunner.Instance != null)
                {
                    PreviewRig.TrimRtPool();
                    RoguelikeRunner.Instance.StartCoroutine(CoinHud.HarvestFromBattle());
                    if (RoguelikeState.BattleActive)
                    {
                        // Wiring is deferred to a coroutine rather than done inside this callback.
                        RoguelikeRunner.Instance.StartCoroutine(HookBattleSceneSoon());
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported rather than rethrown, so they do not escape the
                // sceneLoaded event.
                PatchGuard.Report("OnSceneLoaded", e);
            }
        }

        private static void LogGameBuildOnce()
        {
            // The build information is logged on the first menu load only.
            if (gameBuildLogged) { return; }
            gameBuildLogged = true;
            string sha = null;
            string version = null;
            try
            {
                TextAsset sha1 = Resources.Load<TextAsset>("SHA");
                if (sha1 != null) { sha = sha1.text.Trim(); }
            }
            catch (Exception) { }
            try { version = ContentDatabase.Instance().GetVersion(); }
            catch (Exception) { }
            Log.Info("Game build " + (sha ?? "?") + ", content database " + (version ?? "?") + ".");
            // A missing SHA resource gives no warning; only a build value that differs from the
            // tested one warns.
            if (sha != null && sha != TestedGameBuild)
            {
                Log.Warn("Untested game build (this version was tested against " + TestedGameBuild + "); if anything misbehaves, check for a mod update.");
            }
        }

        private static IEnumerator HookBattleSceneSoon()
        {
            yield return null; // let the battle scene finish loading (it may be one async step away)
            yield return null; // and a frame for Awake hooks to run before we finish wiring
            // BattleActive is checked again because it may have changed during the two skipped
            // frames.
            if (RoguelikeState.BattleActive)
            {
                RoguelikeBattleController.HookBattleScene();
            }
            // The cover is dropped whether or not the battle was hooked.
            TransitionCover.DropSoon();
        }
    }

    public class RoguelikeRunner : MonoBehaviour
    {
        /// <summary>
        /// A single instance that survives scene loads; Ensure creates it at most once.
        /// </summary>
        public static RoguelikeRunner Instance { get; private set; }

        public static void Ensure()
        {
            if (Instance != null) { return; }
            GameObject go = new GameObject("RoguelikeRunner");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RoguelikeRunner>();
        }

        /// <summary>
        /// The run clock ticks before the battle controller in every frame.
        /// </summary>
        private void Update()
        {
            RunClock.Tick();
            RoguelikeBattleController.Tick();
        }

        private void LateUpdate()
        {
            PreviewRig.ScheduleFrame();
        }

        private void OnApplicationQuit()
        {
            CollectionStore.SaveIfDirty();
        }
    }
}
