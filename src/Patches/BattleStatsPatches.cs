/*
 * Harmony patches that follow a run's battles. Spooky swords get an owner and have their damage
 * scaled by the owner's run factor, the winner decision stores battle time, result and rewards,
 * and damage to units and unit deaths feed BattleStats and BattleRewards. After a match,
 * BattleExit, TabContinuePatch and RedirectContinuePatch steer the game's restart and placement
 * steps through RoguelikeState.PostBattle: RetryInPlace lets the game retry, ContinueArmed lets
 * one restart through after a win, and MenuAfterWin or MenuAfterLoss records what follows the
 * return to the main menu. Errors are reported through PatchGuard.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UI;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    [HarmonyPatch(typeof(SpookySwords), "CreateNewSword")]
    static class SpookySwordOwnerPatch
    {
        /// <summary>
        /// Only a spawner that is still empty is filled, using the root object of the unit that
        /// carries the SpookySwords, so a value the game already set is kept.
        /// </summary>
        static void Postfix(SpookySwords __instance, SpookySword __result)
        {
            if (!RoguelikeState.BattleActive || __result == null || __result.gameObject == null)
            {
                return;
            }
            try
            {
                TeamHolder holder = __result.gameObject.GetComponent<TeamHolder>();
                if (holder != null && holder.spawner == null)
                {
                    holder.spawner = __instance.transform.root.gameObject;
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("SpookySwordOwner", e);
            }
        }
    }

    [HarmonyPatch(typeof(SpookySwords), "Attack")]
    static class SpookySwordDamagePatch
    {
        static readonly AccessTools.FieldRef<SpookySwords, List<SpookySword>> SwordsRef =
            AccessTools.FieldRefAccess<SpookySwords, List<SpookySword>>("swords");

        /// <summary>
        /// Marker component: a sword that carries it has already had its damage scaled.
        /// </summary>
        internal class Scaled : MonoBehaviour { }

        /// <summary>
        /// useAttackID is passed by ref, so an index chosen here is the one the original Attack
        /// then uses.
        /// </summary>
        static void Prefix(SpookySwords __instance, ref int useAttackID)
        {
            if (!RoguelikeState.BattleActive)
            {
                return;
            }
            try
            {
                List<SpookySword> swords = SwordsRef(__instance);
                if (swords == null || swords.Count == 0)
                {
                    return;
                }
                if (useAttackID < 0 || useAttackID >= swords.Count)
                {
                    // An out-of-range index, including a negative one, is replaced by a random
                    // valid index; integer Random.Range excludes its upper bound, so 3 swords give
                    // 0, 1 or 2.
                    useAttackID = UnityEngine.Random.Range(0, swords.Count);
                }
                SpookySword sword = swords[useAttackID];
                // Each sword is scaled only once; without the marker, every attack would multiply
                // again, so a factor of 1.5 would turn damage 40 into 60 and then 90.
                if (sword == null || sword.gameObject == null || sword.gameObject.GetComponent<Scaled>() != null)
                {
                    return;
                }
                // The marker is added before the factor is looked up, so a sword counts as handled
                // even when its factor is 1 or it has no ProjectileHit.
                sword.gameObject.AddComponent<Scaled>();
                float factor = RunEffects.DamageFactorOf(__instance.transform.root.GetComponent<Unit>());
                ProjectileHit hit = sword.gameObject.GetComponent<ProjectileHit>();
                if (hit != null && factor != 1f)
                {
                    hit.damage *= factor;
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("SpookySwordDamage", e);
            }
        }
    }

    [HarmonyPatch(typeof(CampaignGameMode), "OnWinnerDecided")]
    static class OnWinnerDecidedPatch
    {
        /// <summary>
        /// Looked up once by reflection; if the field is missing, BattleSeconds is set to -1.
        /// </summary>
        static readonly FieldInfo BattleTimeField = GameSurface.Field(typeof(BaseGameMode), "m_battleTime");

        static void Postfix(CampaignGameMode __instance, Team winningTeam)
        {
            if (!RoguelikeState.BattleActive)
            {
                return;
            }
            try
            {
                // The value is unboxed as a float, so any other type throws and is reported by the
                // catch below.
                BattleStats.BattleSeconds = BattleTimeField != null
                    ? (float)BattleTimeField.GetValue(__instance)
                    : -1f;
                // Only a Red win counts as the player's win.
                RoguelikeState.LastResultWin = winningTeam == Team.Red;
                // Only a won battle keeps the roster units placed in it; a loss sets the list to
                // null.
                RoguelikeState.LastBattleUnits = RoguelikeState.LastResultWin
                    ? RoguelikeBattleController.PlacedRosterUnitIds()
                    : null;
                // Rewards are settled before the time bonus timer is notified, and both happen
                // after the result is stored.
                BattleRewards.Settle(RoguelikeState.LastResultWin);
                TimeBonusTimer.OnWinnerDecided();
            }
            catch (Exception e)
            {
                PatchGuard.Report("OnWinnerDecided", e);
            }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
    static class EnemyDamagePatch
    {
        static readonly AccessTools.FieldRef<HealthHandler, DataHandler> DataRef =
            AccessTools.FieldRefAccess<HealthHandler, DataHandler>("data");
        static readonly AccessTools.FieldRef<HealthHandler, Unit> UnitRef =
            AccessTools.FieldRefAccess<HealthHandler, Unit>("unit");

        /// <summary>
        /// __state carries the unit's health from before the hit into the postfix; NaN means there
        /// is nothing to record.
        /// </summary>
        static void Prefix(HealthHandler __instance, out float __state)
        {
            __state = float.NaN;
            if (!BattleStats.Tracking)
            {
                return;
            }
            try
            {
                Unit unit = UnitRef(__instance);
                DataHandler data = DataRef(__instance);
                // Only Blue units are measured, the side whose win counts as a loss in
                // OnWinnerDecidedPatch.
                if (unit == null || data == null || unit.Team != Team.Blue)
                {
                    return;
                }
                __state = data.health;
            }
            catch (Exception e)
            {
                PatchGuard.Report("EnemyDamage.Prefix", e);
            }
        }

        static void Postfix(HealthHandler __instance, Unit damager, float __state)
        {
            if (float.IsNaN(__state))
            {
                return;
            }
            try
            {
                DataHandler data = DataRef(__instance);
                if (data == null)
                {
                    return;
                }
                // Both values are clamped at zero so overkill is not counted: health 30 hit down
                // to -20 gives 30 - 0 = 30. Healing or no change gives 0 or less and is skipped.
                float lost = Mathf.Max(__state, 0f) - Mathf.Max(data.health, 0f);
                if (lost > 0f)
                {
                    BattleStats.RecordEnemyLoss(UnitRef(__instance), lost, damager);
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("EnemyDamage.Postfix", e);
            }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "OnUnitDied")]
    static class BattleDeathPatch
    {
        /// <summary>
        /// Every dead unit is recorded and passed to BattleRewards; it also counts as an enemy kill
        /// only while BattleStats is tracking.
        /// </summary>
        static void Postfix(Unit unit)
        {
            if (!RoguelikeState.BattleActive)
            {
                return;
            }
            try
            {
                BattleStats.RecordDeath(unit);
                BattleRewards.OnUnitDied(unit);
                if (BattleStats.Tracking)
                {
                    BattleStats.RecordEnemyKill(unit);
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("BattleDeath", e);
            }
        }
    }
}
namespace RoguelikeMode.Roguelike.Patches
{
    public static class BattleExit
    {
        internal static BaseGameMode CurrentMode
        {
            get
            {
                GameModeService service = ServiceLocator.GetService<GameModeService>();
                // Null when no GameModeService is registered.
                return service != null ? service.CurrentGameMode : null;
            }
        }

        static readonly FieldInfo PlayerWonField = GameSurface.Field(typeof(CampaignGameMode), "m_playerWonMatch");
        static readonly MethodInfo RestartMatchMethod = GameSurface.Method(typeof(BaseGameMode), "RestartMatch");

        /// <summary>
        /// Puts a finished match back into a playable state: MatchOver is cleared, the player-won
        /// flag is cleared on campaign modes, and the TimeService is unlocked, unpaused and given a
        /// new state. A null mode does nothing.
        /// </summary>
        public static void ResetFinishedMatch(BaseGameMode mode)
        {
            if (mode == null)
            {
                return;
            }
            mode.MatchOver = false;
            if (PlayerWonField != null && mode is CampaignGameMode)
            {
                PlayerWonField.SetValue(mode, false);
            }
            mode.TimeService.Unlock();
            mode.TimeService.UnPause();
            mode.TimeService.SetState(1f, 0f, true);
        }

        /// <summary>
        /// Calls the game's RestartMatch by reflection, so the call passes through TabContinuePatch
        /// just like the game's own call.
        /// </summary>
        public static void RestartMatch(BaseGameMode mode)
        {
            if (mode == null || RestartMatchMethod == null)
            {
                return;
            }
            try
            {
                RestartMatchMethod.Invoke(mode, null);
            }
            catch (Exception e)
            {
                // A failed restart drops a pending RetryInPlace, so a later placement step is not
                // treated as a retry; Invoke wraps the game's exception, which is logged in full.
                if (RoguelikeState.PostBattle == PostBattleIntent.RetryInPlace)
                {
                    RoguelikeState.PostBattle = PostBattleIntent.None;
                }
                Log.Error("RestartMatch failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "RestartMatch")]
    static class TabContinuePatch
    {
        static bool Prefix(BaseGameMode __instance)
        {
            // Outside a run battle, or before the match is over, the game's restart runs
            // untouched.
            if (!RoguelikeState.BattleActive || !__instance.MatchOver)
            {
                return true;
            }
            if (RoguelikeState.PostBattle == PostBattleIntent.RetryInPlace)
            {
                return true;   // the game restarts the match itself; nothing to intercept
            }
            try
            {
                // When the recap screen opens, this restart is skipped; if opening it throws, the
                // error is reported and the exits below carry on.
                if (RoguelikeMode.Roguelike.UI.RecapScreen.TryOpen(__instance))
                {
                    return false;   // the recap screen comes before the next node
                }
            }
            catch (Exception recapException)
            {
                PatchGuard.Report("TabContinue.Recap", recapException);
            }
            if (RoguelikeState.ScenarioBattle)
            {
                // One-battle play: every exit leads to the main menu.
                if (RoguelikeMode.Roguelike.UI.TransitionCover.IsUp)
                {
                    return false;
                }
                BaseGameMode scenarioMode = __instance;
                // The work runs in the cover's callback: the recap is closed, the match is reset,
                // and the main menu is loaded one frame later through the runner, or at once when
                // there is no runner.
                RoguelikeMode.Roguelike.UI.TransitionCover.Raise(delegate
                {
                    RoguelikeMode.Roguelike.UI.RecapScreen.CloseIfOpen();
                    BattleExit.ResetFinishedMatch(scenarioMode);
                    if (RoguelikeRunner.Instance != null)
                    {
                        RoguelikeRunner.Instance.StartCoroutine(RedirectContinuePatch.LoadMenuNextFrame());
                    }
                    else
                    {
                        TABSSceneManager.LoadMainMenu();
                    }
                });
                return false;
            }
            if (RoguelikeState.LastResultWin)
            {
                // The restart armed below is let through once.
                if (RoguelikeState.PostBattle == PostBattleIntent.ContinueArmed)
                {
                    // Consuming the intent lets exactly one restart through, and any later call
                    // goes back to the cover path.
                    RoguelikeState.PostBattle = PostBattleIntent.None;
                    return true;
                }
                try
                {
                    if (RoguelikeMode.Roguelike.UI.TransitionCover.IsUp)
                    {
                        return false;
                    }
                    BaseGameMode mode = __instance;
                    RoguelikeMode.Roguelike.UI.TransitionCover.Raise(delegate
                    {
                        RoguelikeMode.Roguelike.UI.RecapScreen.CloseIfOpen();
                        // The intent is armed just before RestartMatch is called again; that call
                        // re-enters this prefix and takes the branch above.
                        RoguelikeState.PostBattle = PostBattleIntent.ContinueArmed;
                        BattleExit.RestartMatch(mode);
                    });
                    return false;
                }
                catch (Exception e)
                {
                    PatchGuard.Report("TabContinue", e);
                    // Any failure falls back to the game's own restart.
                    return true;
                }
            }
            // A loss shows the defeat screen unless it is already up.
            try
            {
                // A loss never restarts the match: the defeat screen opens once,
                // EndScreen.InBattle keeps it from opening twice, and the restart is refused.
                if (!RoguelikeMode.Roguelike.UI.EndScreen.InBattle)
                {
                    RoguelikeMode.Roguelike.UI.RecapScreen.CloseIfOpen();
                    RoguelikeFlow.ShowLoseInBattle();
                }
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Report("TabContinue", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Reports the menu as open while the end screen is shown in battle.
    /// </summary>
    [HarmonyPatch(typeof(BaseGameMode), "IsMenuOpen")]
    static class EndScreenBattleInputPatch
    {
        /// <summary>
        /// This only ever forces true, so a true the game already returned is never cleared.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (RoguelikeMode.Roguelike.UI.EndScreen.InBattle)
            {
                __result = true;
            }
        }
    }
    [HarmonyPatch(typeof(CampaignGameMode), "OnEnterPlacementState")]
    static class RedirectContinuePatch
    {
        static bool Prefix(CampaignGameMode __instance)
        {
            if (!RoguelikeState.BattleActive)
            {
                return true;
            }
            // Only a finished match is redirected; placement before or during a match is left
            // alone.
            if (!__instance.MatchOver)
            {
                return true;
            }
            if (RoguelikeState.PostBattle == PostBattleIntent.RetryInPlace)
            {
                // An in-place retry consumes its intent here and lets the placement state run.
                RoguelikeState.PostBattle = PostBattleIntent.None;
                return true;
            }
            // Finish the battle (bookkeeping, map progress) before the cover goes up; the cover
            // only hides the screen while the scene changes away after it.
            try
            {
                bool wonBattle = RoguelikeState.LastResultWin;
                BattleExit.ResetFinishedMatch(__instance);
                if (wonBattle)
                {
                    BattleLauncher.CompleteBattle();
                }
                else
                {
                    RoguelikeFlow.RecordDefeat();
                }
                // PostBattle records what follows the menu load: MenuAfterWin after a win,
                // MenuAfterLoss otherwise.
                RoguelikeState.PostBattle = wonBattle ? PostBattleIntent.MenuAfterWin : PostBattleIntent.MenuAfterLoss;
                RoguelikeMode.Roguelike.UI.TransitionCover.Raise(delegate
                {
                    if (RoguelikeRunner.Instance != null)
                    {
                        RoguelikeRunner.Instance.StartCoroutine(LoadMenuNextFrame());
                    }
                    else
                    {
                        TABSSceneManager.LoadMainMenu();
                    }
                });
                // The game's placement step is skipped; if anything fails, it runs as usual.
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Report("RedirectContinue", e);
                return true;
            }
        }

        internal static IEnumerator LoadMenuNextFrame()
        {
            // Waiting one frame means the scene load starts after the cover callback that started
            // the coroutine has returned.
            yield return null;
            TABSSceneManager.LoadMainMenu();
        }
    }
}
