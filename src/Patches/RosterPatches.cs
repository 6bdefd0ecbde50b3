/*
 * Harmony patches that, while a roguelike battle is active, limit the army to the earned roster.
 * Units outside it are disallowed by the current level and left out of the placement menu, and a
 * placement is refused once a unit's remaining count reaches zero. Spawns and removals are passed
 * to RoguelikeBattleController.OnLayoutChanged, and the faction bar shows only the current level's
 * allowed factions. Outside an active battle every patch leaves the game alone. On an exception
 * each one reports to PatchGuard and falls back to the game's own result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;

namespace RoguelikeMode.Roguelike.Patches
{
    [HarmonyPatch(typeof(TABSCampaignLevelAsset), "IsAllowed")]
    internal static class IsAllowedPatch
    {
        private static void Postfix(TABSCampaignLevelAsset __instance, UnitBlueprint unit, ref bool __result)
        {
            if (!RoguelikeState.BattleActive)
                return;
            // Only the level asset of the current run is overridden. Any other asset asked during
            // the battle keeps the game's answer.
            if (!ReferenceEquals(__instance, RoguelikeState.CurrentLevelAsset))
                return;

            try
            {
                __result = RoguelikeBattleController.InRoster(unit);
            }
            catch (Exception e)
            {
                PatchGuard.Report("IsAllowed", e);
            }
        }
    }

    [HarmonyPatch(typeof(PlacementUI), "DrawFactionUnit")]
    internal static class HideNonRosterUnitsPatch
    {
        private static readonly FieldInfo UnitIdsField = GameSurface.Field(typeof(PlacementUI), "m_unitIDs");

        private static bool Prefix(PlacementUI __instance, UnitBlueprint unit)
        {
            if (!RoguelikeState.BattleActive)
                return true;

            try
            {
                if (RoguelikeBattleController.InRoster(unit))
                    return true;

                // Taking the unit's GUID out of m_unitIDs keeps the list in step with what is
                // drawn. If the field lookup gave null, the unit is simply not drawn.
                List<DatabaseID> unitIds = UnitIdsField != null ? UnitIdsField.GetValue(__instance) as List<DatabaseID> : null;
                if (unitIds != null)
                    unitIds.Remove(unit.Entity.GUID);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Report("HideNonRosterUnits", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
    internal static class PlaceUnitLimitPatch
    {
        private static bool Prefix(UnitBlueprint blueprint, Team team, bool campaignUnit, bool checkUserPlacementMaxUnits)
        {
            if (!RoguelikeState.BattleActive)
                return true;
            // Limits only Red-team placements that are not campaign units and that run the
            // max-units check. Every other placement passes through unchanged.
            if (team != Team.Red || campaignUnit || !checkUserPlacementMaxUnits)
                return true;
            if (blueprint == null)
                return true;

            try
            {
                // A remaining count of zero or below returns false, which makes Harmony skip
                // PlaceUnitInternal, so nothing is placed.
                return RoguelikeBattleController.Remaining(blueprint) > 0;
            }
            catch (Exception e)
            {
                PatchGuard.Report("PlaceUnitLimit", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "OnUnitSpawned")]
    internal static class OnUnitSpawnedPatch
    {
        private static void Postfix(Unit unit)
        {
            if (!RoguelikeState.BattleActive)
                return;

            try
            {
                RoguelikeBattleController.OnLayoutChanged(unit);
            }
            catch (Exception e)
            {
                PatchGuard.Report("OnUnitSpawned", e);
            }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "OnUnitRemoved")]
    internal static class OnUnitRemovedPatch
    {
        private static void Postfix(Unit unit)
        {
            if (!RoguelikeState.BattleActive)
                return;

            try
            {
                RoguelikeBattleController.OnLayoutChanged(unit);
            }
            catch (Exception e)
            {
                PatchGuard.Report("OnUnitRemoved", e);
            }
        }
    }

    [HarmonyPatch(typeof(PlacementFactionBar), "Spawn", new Type[0])]
    internal static class FactionBarPatch
    {
        private static bool Prefix(PlacementFactionBar __instance)
        {
            if (!RoguelikeState.BattleActive || RoguelikeState.CurrentLevelAsset == null)
                return true;

            try
            {
                Faction[] factions = RoguelikeState.CurrentLevelAsset.AllowedFactions ?? new Faction[0];
                // The patch targets only the parameterless Spawn, so calling the Faction[]
                // overload here does not re-enter this prefix. A null AllowedFactions gives an
                // empty bar rather than the game's own set.
                __instance.Spawn(factions, false);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Report("FactionBar", e);
                return true;
            }
        }
    }
}
