/*
 * Switches off the game's career-side effects while a run's battle is active: the campaign
 * battle-ended analytics call, both achievement unlock overloads, the campaign map screens, level
 * loads and reloads, and the campaign streak reset. Each guard is a Harmony prefix that returns
 * false, skipping the original method, only while RoguelikeState.BattleActive is set. The map
 * selector is also hidden whenever a scene description screen starts.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UI;
using HarmonyLib;
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    [HarmonyPatch(typeof(TABSAnalytics), "CampaignBattleEnded")]
    static class AnalyticsGuard
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }

    /// <summary>
    /// No achievements are unlocked while a run's battle is active.
    /// </summary>
    [HarmonyPatch(typeof(AchievementService), "UnlockAchievement", new Type[] { typeof(string) })]
    static class AchievementGuard1
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }

    /// <summary>
    /// Each Harmony patch class targets one overload, so the overload that also takes an int needs
    /// its own guard.
    /// </summary>
    [HarmonyPatch(typeof(AchievementService), "UnlockAchievement", new Type[] { typeof(string), typeof(int) })]
    static class AchievementGuard2
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }

    /// <summary>
    /// Keeps the game's campaign map screens hidden and closed while a run's battle is active.
    /// </summary>
    [HarmonyPatch(typeof(SceneDescriptionUI), "Start")]
    static class SceneMapButtonHidePatch
    {
        /// <summary>
        /// Unlike the guards, this postfix runs after every SceneDescriptionUI Start and does not
        /// check BattleActive itself.
        /// </summary>
        static void Postfix()
        {
            RoguelikeBattleController.HideMapSelector();
        }
    }

    [HarmonyPatch(typeof(MapSelectionCanvas), "ShowMap")]
    static class MapSelectionOpenGuard
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }

    [HarmonyPatch(typeof(UIMapSelector), "OpenMapSelector")]
    static class MapSelectorOpenGuard
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }

    /// <summary>
    /// Refuses the game's level loads and reloads while a run's battle is active.
    /// </summary>
    [HarmonyPatch(typeof(LevelSelection), "Load")]
    static class LevelSelectionLoadGuard
    {
        static bool Prefix()
        {
            if (!RoguelikeState.BattleActive)
            {
                return true;
            }
            // Unlike the silent guards, the refused load is logged at debug level.
            Log.Debug("Refused a LevelSelection load during a roguelike battle.");
            return false;
        }
    }

    [HarmonyPatch(typeof(CampaignPlayerDataHolder), "LoadCampaignLevelWithIndex")]
    static class LevelReloadGuard
    {
        static bool Prefix(int index)
        {
            if (!RoguelikeState.BattleActive)
            {
                return true;
            }
            // The refused level index is included in the debug log.
            Log.Debug("Refused LoadCampaignLevelWithIndex(" + index + ") during a roguelike battle.");
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "ClearStreakInCampaign")]
    static class StreakGuard
    {
        static bool Prefix()
        {
            return !RoguelikeState.BattleActive;
        }
    }
}
