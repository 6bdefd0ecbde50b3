/*
 * Harmony patches that hold a roguelike battle to the run's roster. The selected level's IsAllowed
 * answer, the placement list and the faction bar are narrowed to roster units and to the level's
 * allowed factions. Player placement is refused once RoguelikeBattleController.Remaining reaches
 * zero for a blueprint. Spawns and removals both notify the controller through OnLayoutChanged.
 * Two guards stop a failing release of a pooled object from propagating, and they share one
 * throttled warning counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike.Patches;
using RoguelikeMode.Roguelike.UI;

namespace RoguelikeMode.Roguelike.Patches
{
    public static class RosterUtil
    {
        /// <summary>
        /// True only with a live session and a positive count stored under the unit's GUID string
        /// in UnitCounts; a missing key and a count of zero both read as not in the roster.
        /// </summary>
        public static bool InRoster(UnitBlueprint unit)
        {
            var session = RoguelikeState.Current;
            if (session == null || unit == null || unit.Entity == null) return false;
            int count;
            return session.UnitCounts.TryGetValue(CardPools.IdToString(unit.Entity.GUID), out count) && count > 0;
        }
    }

    [HarmonyPatch(typeof(TABSCampaignLevelAsset), "IsAllowed")]
    static class IsAllowedPatch
    {
        static void Postfix(TABSCampaignLevelAsset __instance, UnitBlueprint unit, ref bool __result)
        {
            if (!RoguelikeState.BattleActive) return;
            // Only the level this run selected is gated by the roster — every other level keeps
            // vanilla's answer.
            if (!object.ReferenceEquals(__instance, RoguelikeState.CurrentLevelAsset)) return;
            // If InRoster throws, the exception is reported and __result keeps vanilla's answer.
            try { __result = RosterUtil.InRoster(unit); }
            catch (Exception ex) { PatchGuard.Report("IsAllowed", ex); }
        }
    }

    [HarmonyPatch(typeof(PlacementUI), "DrawFactionUnit")]
    static class HideNonRosterUnitsPatch
    {
        static readonly FieldInfo UnitIdsField = GameSurface.Field(typeof(PlacementUI), "m_unitIDs");

        /// <summary>
        /// Returning false skips DrawFactionUnit, so a unit outside the roster gets no button; on
        /// any exception the prefix returns true and the unit is drawn as usual.
        /// </summary>
        static bool Prefix(PlacementUI __instance, UnitBlueprint unit)
        {
            if (!RoguelikeState.BattleActive) return true;
            try
            {
                if (RosterUtil.InRoster(unit)) return true;
                var ids = UnitIdsField != null ? UnitIdsField.GetValue(__instance) as List<DatabaseID> : null;
                // The GUID is also taken out of the private id list, so the unit is not just left
                // undrawn.
                if (ids != null) ids.Remove(unit.Entity.GUID);
                return false;
            }
            catch (Exception ex) { PatchGuard.Report("HideNonRosterUnits", ex); return true; }
        }
    }

    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
    static class PlaceUnitLimitPatch
    {
        // Blocks a player placement once the unit has no instances left.
        static bool Prefix(UnitBlueprint blueprint, Team team, bool campaignUnit, bool checkUserPlacementMaxUnits)
        {
            if (!RoguelikeState.BattleActive) return true;
            // Only player placements that check the user placement limit are counted; enemy units,
            // campaign units and unchecked placements go through untouched.
            if (team != Team.Team1 || campaignUnit || !checkUserPlacementMaxUnits) return true;
            if (blueprint == null) return true;
            try
            {
                // A blueprint with instances left proceeds; at zero or below, the prefix returns
                // false, which skips PlaceUnitInternal.
                if (RoguelikeBattleController.Remaining(blueprint) > 0) return true;
                Log.Debug("Placement blocked (no instances left): " + blueprint.Entity.Name);
                return false;
            }
            catch (Exception ex) { PatchGuard.Report("PlaceUnitLimit", ex); return true; }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "OnUnitSpawned")]
    static class OnUnitSpawnedPatch
    {
        static void Postfix(Unit unit)
        {
            // Spawns and removals alike reach OnLayoutChanged with the affected unit.
            if (RoguelikeState.BattleActive) RoguelikeBattleController.OnLayoutChanged(unit);
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "OnUnitRemoved")]
    static class OnUnitRemovedPatch
    {
        static void Postfix(Unit unit)
        {
            if (RoguelikeState.BattleActive) RoguelikeBattleController.OnLayoutChanged(unit);
        }
    }

    /// <summary>
    /// The empty type array selects the parameterless Spawn overload.
    /// </summary>
    [HarmonyPatch(typeof(PlacementFactionBar), "Spawn", new Type[] { })]
    static class FactionBarPatch
    {
        static bool Prefix(PlacementFactionBar __instance)
        {
            if (!RoguelikeState.BattleActive || RoguelikeState.CurrentLevelAsset == null) return true;
            try
            {
                var allowed = RoguelikeState.CurrentLevelAsset.AllowedFactions ?? new Faction[0];
                Log.Debug("Faction bar restricted to " + allowed.Length + " faction(s).");
                // Spawns the bar through the two-argument overload with the level's factions,
                // where a null list becomes an empty array; returning false stops the
                // parameterless original from also running.
                __instance.Spawn(allowed, false);
                return false;
            }
            catch (Exception ex) { PatchGuard.Report("FactionBar", ex); return true; }
        }
    }

    // A pooled object can be destroyed before its own Release runs, and the release then
    // throws. The guards below skip or contain that rather than let it cascade.

    [HarmonyPatch(typeof(CodeAnimation), "Release")]
    static class CodeAnimationReleaseGuard
    {
        static bool Prefix(CodeAnimation __instance)
        {
            // A pooled effect whose own GameObject was destroyed between animations
            // (explosion / corpse removal) has lost its components, and releasing it
            // walks StateMachine.Reset -> CodeAnimation.Reset -> UnityEngine.Object.get_name
            // on the now-fake-null instance. Skip exactly that guaranteed no-op.
            if (__instance == null)
            {
                PooledReleaseGuard.NoteSkipped("CodeAnimation destroyed");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Release")]
    static class PooledReleaseGuard
    {
        /// <summary>
        /// One counter shared by both guards, raised by every skipped or swallowed release.
        /// </summary>
        static int skipped;

        internal static void NoteSkipped(string why)
        {
            skipped++;
            // Only the first three occurrences and then every hundredth are logged, for example at
            // counts 1, 2, 3, 100 and 200.
            if (skipped <= 3 || skipped % 100 == 0)
                Log.Warn("Pooled release guard: " + why + " (" + skipped + " so far).");
        }

        /// <summary>
        /// Harmony calls this finalizer after Release with the exception it threw, or with null;
        /// returning null swallows the exception so the caller carries on.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            NoteSkipped("swallowed " + __exception.GetType().Name + " from a pooled instance's Release: "
                + __exception.Message);
            return null;
        }
    }
}
