/*
 * Applies the run's rules to a live battle: it ties the placement UI to the session's drafted unit
 * counts, hides the map controls and drives battle-time systems each frame. HookBattleScene is the
 * entry point for each battle scene. It subscribes once to the game state manager, hooks the
 * placement layout group, updates every roster button, hides the map controls and starts a
 * watchdog that restarts placement if no enemies appeared. Each return to placement reruns the
 * same hooks two frames later, and OnLayoutChanged updates one button when the player places or
 * removes a unit. Counts are always recomputed from session counts minus placed copies, never
 * stored here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using DM;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AbilitySystem;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UI;
using Landfall.TABS.Workshop;

namespace RoguelikeMode.Roguelike
{
    public static class RoguelikeBattleController
    {
        // A unit is in the roster while the session holds at least one copy of it.
        public static bool InRoster(UnitBlueprint unit)
        {
            // A unit listed with a count of 0 is treated as outside the roster.
            RoguelikeSession session = RoguelikeState.Current;
            return session != null && unit != null && unit.Entity != null &&
                   session.UnitCounts.TryGetValue(CardPools.IdToString(unit.Entity.GUID), out int c) && c > 0;
        }
        // Uses left for a unit = roster count minus the non-campaign copies already
        // placed in this battle's own Team-0 layout.
        public static int Remaining(UnitBlueprint blueprint)
        {
            RoguelikeSession session = RoguelikeState.Current;
            if (session == null || blueprint == null || blueprint.Entity == null) return 0;
            // Units the session does not list at all have 0 uses left.
            if (!session.UnitCounts.TryGetValue(CardPools.IdToString(blueprint.Entity.GUID), out int rosterCount)) return 0;
            BaseGameMode mode = RoguelikeMode.Roguelike.Patches.BattleExit.CurrentMode;
            // Without a game mode or its layouts nothing can be counted as placed, so the full
            // roster count is returned.
            if (mode == null || mode.TeamLayouts == null) return rosterCount;
            List<TABSCampaignLevelAsset.TABSLayoutUnit> ours = mode.TeamLayouts.GetTeamLayout(Team.Red);
            if (ours == null) return rosterCount;
            // Only non-campaign units with the exact same blueprint reference count, so a roster
            // of 3 with two placed gives 1; any result under 1 locks the button in
            // ApplyButtonState.
            int placed = ours.Count(u => u != null && !u.CampaignUnit && u.m_unitBlueprint == blueprint);
            return rosterCount - placed;
        }

        // Distinct entity IDs of the roster units currently placed this battle (this
        // battle's Team-0 non-campaign layout units).
        public static List<string> PlacedRosterUnitIds()
        {
            List<string> ids = new List<string>();
            BaseGameMode mode = RoguelikeMode.Roguelike.Patches.BattleExit.CurrentMode;
            if (mode == null || mode.TeamLayouts == null) return ids;
            List<TABSCampaignLevelAsset.TABSLayoutUnit> ours = mode.TeamLayouts.GetTeamLayout(Team.Red);
            if (ours == null) return ids;
            // Any non-campaign Red unit counts here, whether or not the session lists it; each ID
            // appears once, in first-placement order.
            foreach (TABSCampaignLevelAsset.TABSLayoutUnit unit in ours)
            {
                if (unit == null || unit.CampaignUnit || unit.m_unitBlueprint == null || unit.m_unitBlueprint.Entity == null) continue;
                string id = CardPools.IdToString(unit.m_unitBlueprint.Entity.GUID);
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// The manager OnGameStateChanged is subscribed to, kept so the handler can be removed from
        /// it later.
        /// </summary>
        private static GameStateManager hookedGameState;

        public static void HookBattleScene()
        {
            var gsm = ServiceLocator.GetService<GameStateManager>();
            // Subscribing only when the manager changed keeps one handler per manager, and the old
            // manager is unhooked first so it stops calling in.
            if (gsm != null && gsm != hookedGameState)
            {
                UnhookGameState();
                gsm.GameStateChanged += OnGameStateChanged;
                hookedGameState = gsm;
            }
            RunEffects.InvalidateBattleCache();
            HookLayoutGroup();
            RefreshAllRosterButtons();
            HideMapSelector();
            // Watchdog in case placement never starts for this battle.
            if (RoguelikeRunner.Instance != null)
                RoguelikeRunner.Instance.StartCoroutine(PlacementWatchdog());
        }

        public static void UnhookGameState()
        {
            if (hookedGameState != null)
                hookedGameState.GameStateChanged -= OnGameStateChanged;
            // Clearing the reference lets the next HookBattleScene subscribe again, even to the
            // same manager.
            hookedGameState = null;
        }

        // Hide the scene's and the placement UI's map-select buttons and the map
        // selector itself, so the map can't be opened during battle.
        public static void HideMapSelector()
        {
            if (!RoguelikeState.BattleActive) return;
            try
            {
                List<String> disabled = new List<String>();

                SceneDescriptionUI sceneUI = UnityEngine.Object.FindObjectOfType<SceneDescriptionUI>();
                // Both buttons come from private fields read by reflection; when a field or its
                // owner is missing, that button is left alone.
                Button sceneBtn = sceneUI != null && SceneMapButtonField != null
                    ? SceneMapButtonField.GetValue(sceneUI) as Button : null;
                if (sceneBtn != null)
                {
                    DisableMapButton(sceneBtn);
                    disabled.Add(sceneBtn.name);
                }

                Button placementBtn = PlacementUI.Instance != null && PlacementMapButtonField != null
                    ? PlacementMapButtonField.GetValue(PlacementUI.Instance) as Button : null;
                // Skips the placement button when it is the same object as the scene button, so it
                // is not disabled twice.
                if (placementBtn != null && placementBtn != sceneBtn)
                {
                    DisableMapButton(placementBtn);
                    disabled.Add(placementBtn.name);
                }

                UIMapSelector selector = UnityEngine.Object.FindObjectOfType<UIMapSelector>();
                if (selector != null)
                {
                    UIMapSelector.SetOpen(false);
                    selector.gameObject.SetActive(false);
                    disabled.Add(selector.gameObject.name);
                }
            }
            catch (Exception ex)
            {
                // A failure is reported and swallowed here, so it does not reach the battle setup
                // that called this.
                RoguelikeMode.Roguelike.Patches.PatchGuard.Report("HideMapSelector", ex);
            }
        }

        private static void DisableMapButton(Button button)
        {
            // Hiding, locking and silencing the button each block it on their own;
            // RemoveAllListeners only clears listeners added in code, so the loop also switches
            // off the listeners stored on the event in the scene.
            button.gameObject.SetActive(false);
            button.interactable = false;
            button.onClick.RemoveAllListeners();
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); ++i)
                button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        /// <summary>
        /// These read private fields by reflection; each use checks for null and skips its step
        /// when a field was not found.
        /// </summary>
        private static readonly FieldInfo UnitNameField = GameSurface.Field(typeof(UnitButton), "m_unitName");
        private static readonly FieldInfo LayoutGroupField = GameSurface.Field(typeof(PlacementUI), "unitLayoutGroup");
        private static readonly FieldInfo SceneMapButtonField = GameSurface.Field(typeof(SceneDescriptionUI), "m_mapSelectionButton");
        private static readonly FieldInfo PlacementMapButtonField = GameSurface.Field(typeof(PlacementUI), "showMapSelect");
        /// <summary>
        /// Waited in real time, so slowed or paused game time does not stretch the wait.
        /// </summary>
        private const float WatchdogDelaySec = 3f;

        // If placement hasn't started ~WatchdogDelaySec after this battle scene loads (the
        // level + its enemies are ready by then), retry entering placement once. Progress
        // is reported after a second wait so it reads the settled state.
        private static IEnumerator PlacementWatchdog()
        {
            yield return new WaitForSecondsRealtime(WatchdogDelaySec);
            if (!RoguelikeState.BattleActive) yield break;
            TABSCampaignLevelAsset level = RoguelikeState.CurrentLevelAsset;
            int authoredBlue = level != null && level.BlueUnits != null ? level.BlueUnits.Length : 0;
            // A level with no authored enemies gives nothing to detect, so the watchdog ends.
            if (authoredBlue == 0) yield break;
            // Match already over — a retry would loop back into a fresh battle.
            BaseGameMode watchedMode = RoguelikeMode.Roguelike.Patches.BattleExit.CurrentMode;
            if (watchedMode != null && watchedMode.MatchOver) yield break;
            // Living enemy units are the sign that placement started; any live one, or a missing
            // state manager, ends the watchdog.
            int liveAtDeadline = LivingBlueUnits();
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (liveAtDeadline > 0 || gsm == null) yield break;
            GameState before = gsm.GameState;
            Log.Warn("Battle placement did not start (state " + before + "); restarting placement.");
            // Restart: leave to the none state, let two frames pass, then enter placement again;
            // the second wait below lets the result settle before it is logged.
            gsm.EnterNoneState();
            yield return null; yield return null;
            gsm.EnterPlacementState();
            yield return new WaitForSecondsRealtime(WatchdogDelaySec);
            int live = LivingBlueUnits();
            string outcome = "forced placement (was " + before + "); blue now " + live + "/" + authoredBlue + ", state " + gsm.GameState;
            Log.Info("Placement watchdog: " + outcome);
        }

        private static int LivingBlueUnits()
        {
            int count = 0;
            // Scans every Unit in the scene; units without data are not counted as alive.
            foreach (Unit unit in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (unit == null || unit.Team != Team.Blue) continue;
                if (unit.data != null && !unit.data.Dead) count++;
            }
            return count;
        }

        private static void OnGameStateChanged(GameState state)
        {
            if (!RoguelikeState.BattleActive) return;
            try
            {
                // At battle start the timer, stats and recap flag are reset for this fight, and
                // the timer HUD appears only when a time bonus was offered.
                if (state == GameState.BattleState)
                {
                    TimeBonusTimer.OnBattleSimStarted();
                    BattleStats.Reset();
                    RoguelikeState.RecapShown = false;
                    if (TimeBonusTimer.Offered)
                        RoguelikeMode.Roguelike.UI.BattleTimerHud.Ensure();
                    RunEffects.ApplyCrowdAtBattleStart();
                }
                // Back to placement while the match is still running with an active timer:
                // drop the timer and, outside scenario battles, record a battle restart.
                if (state == GameState.PlacementState)
                {
                    BaseGameMode mode = RoguelikeMode.Roguelike.Patches.BattleExit.CurrentMode;
                    // A restart is counted only while a timer was running and the match is not
                    // over; scenario battles drop the timer without recording it.
                    if (TimeBonusTimer.Active && mode != null && !mode.MatchOver)
                    {
                        TimeBonusTimer.Clear();
                        RoguelikeMode.Roguelike.UI.BattleTimerHud.Close();
                        if (!RoguelikeState.ScenarioBattle) RoguelikeFlow.RecordBattleRestart();
                    }
                    // The sweep runs on every return to placement, whether or not a restart was
                    // counted.
                    if (RoguelikeRunner.Instance != null)
                        RoguelikeRunner.Instance.StartCoroutine(DeferredSweep());
                }
            }
            catch (Exception ex)
            {
                RoguelikeMode.Roguelike.Patches.PatchGuard.Report("OnGameStateChanged", ex);
            }
        }

        public static void Tick()
        {
            if (!RoguelikeState.BattleActive) return;
            // The time bonus timer runs on scaled game time, while the golden enemies and hover
            // updates use unscaled time and keep running when the game is slowed or paused.
            TimeBonusTimer.Tick(Time.deltaTime);
            GoldenEnemies.Tick(Time.unscaledDeltaTime);
            EnemyModifierHover.Tick(Time.unscaledDeltaTime);
        }

        private static IEnumerator DeferredSweep()
        {
            // Two frames pass so the placement UI can rebuild its buttons before they are hooked
            // and refreshed; the battle may have ended in the meantime, hence the check.
            yield return null;
            yield return null;
            if (!RoguelikeState.BattleActive) yield break;
            HookLayoutGroup();
            RefreshAllRosterButtons();
            HideMapSelector();
        }

        // === Placement UI controls ===

        private static UILayoutGroup LayoutGroup
        {
            get
            {
                PlacementUI ui = PlacementUI.Instance;
                if (ui == null) return null;
                // Null when no placement UI exists or the private field was not found.
                return LayoutGroupField != null
                    ? LayoutGroupField.GetValue(ui) as UILayoutGroup
                    : null;
            }
        }

        private static void HookLayoutGroup()
        {
            UILayoutGroup group = LayoutGroup;
            if (group == null) return;
            // Removing before adding keeps exactly one subscription however often this runs.
            group.OnButtonSpawned -= OnButtonSpawned;
            group.OnButtonSpawned += OnButtonSpawned;
        }

        private static void OnButtonSpawned(UnitButton button)
        {
            if (!RoguelikeState.BattleActive || button == null) return;
            // Buttons spawned later, such as after a rebuild, get their count as they appear.
            ApplyStateToButton(button);
        }

        private static void ApplyStateToButton(UnitButton button)
        {
            // The button's unit ID is resolved through CardPools; unknown IDs and units outside
            // the roster keep the game's own state.
            UnitBlueprint unit = CardPools.GetUnit(button.UnitID);
            if (unit == null) return;
            // Non-roster units keep their normal button state
            if (!InRoster(unit)) return;
            ApplyButtonState(button, unit, Remaining(unit));
        }

        private static void ApplyButtonState(UnitButton button, UnitBlueprint blueprint, int remaining)
        {
            // Keep the item visible but locked once no copies are left.
            button.SetUnlocked(remaining > 0, animate: false);

            // While copies remain, the button is reset to its highlighted look when selection is
            // overridden and to its idle look otherwise; at zero only the lock is applied.
            if (remaining > 0)
            {
                // Restore the normal highlight or idle look while copies remain.
                if (button.overrideSelection)
                    button.SetHighlightColor(UIStyleManager.GetStyle().m_HighlightedColor);
                else
                    button.OnExit();
            }

            if (UnitNameField == null) return;
            LocalizeText text = UnitNameField.GetValue(button) as LocalizeText;
            if (text == null) return;
            // " x<n>" count suffix on the unit name
            if (text.Localized)
            {
                // Localized names keep their id; the count goes into the
                // right-aligned glyph text.
                text.GlyphRightAligned = true;
                // With 2 left, a localized name keeps its id and shows " x2" as right-aligned
                // glyph text.
                text.GlyphText = " x" + remaining;
                text.LocaleID = blueprint.Name;
            }
            else
            {
                // An unlocalized name is replaced by literal text: the blueprint name followed by
                // " x2" when 2 are left.
                text.LocaleID = blueprint.Name + " x" + remaining;
            }
        }

        public static void OnLayoutChanged(Unit unit)
        {
            if (!RoguelikeState.BattleActive || unit == null || unit.unitBlueprint == null) return;
            // Only the player's own placed units change the counts; campaign units are preset by
            // the level.
            if (unit.Team != Team.Red || unit.CampaignUnit) return;
            UnitBlueprint blueprint = unit.unitBlueprint;
            // Non-roster units are not part of the mode — leave them as they are
            if (!InRoster(blueprint)) return;
            int remaining = Remaining(blueprint);
            var group = LayoutGroup;
            // The button is looked up by the blueprint's GUID; if the UI has none, nothing is
            // updated.
            var button = group != null ? group.GetUnitButton(blueprint.Entity.GUID) : null;
            if (button != null) ApplyButtonState(button, blueprint, remaining);
        }

        // Update only units this mode tracks (its roster).
        public static void RefreshAllRosterButtons()
        {
            RoguelikeSession session = RoguelikeState.Current;
            UILayoutGroup group = LayoutGroup;
            if (session == null || group == null) return;
            // Loops over a copy of the keys and, unlike ApplyStateToButton, includes units with a
            // count of 0, which end up locked.
            foreach (string id in session.UnitCounts.Keys.ToList())
            {
                UnitBlueprint unit = CardPools.GetUnit(id);
                if (unit == null) continue;
                UnitButton button = group.GetUnitButton(unit.Entity.GUID);
                if (button != null) ApplyButtonState(button, unit, Remaining(unit));
            }
        }
    }
}
