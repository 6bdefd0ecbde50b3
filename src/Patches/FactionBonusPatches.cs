/*
 * Harmony patches that carry the discounted unit cost from FactionBonusEffects into the battle's
 * cost labels and budget, and apply per-unit bonuses when a unit spawns. The three label postfixes
 * overwrite the cost text only when IsDiscounted holds, and they use DisplayCost. The placement
 * and removal patches set PendingCostBlueprint around the original call and restore the previous
 * value afterwards. That lets the CanAfford, SpendAmount and ReturnAmount prefixes, which see only
 * a team and an amount, discount through ScaleCost. Each label and spawn patch catches its own
 * exceptions and reports them to PatchGuard, leaving the vanilla result in place.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    /// <summary>
    /// The explicit parameter list selects the SetupUnit overload that takes a UnitButtonData.
    /// </summary>
    [HarmonyPatch(typeof(UnitButton), "SetupUnit", new Type[] { typeof(UnitButton.UnitButtonData) })]
    static class UnitButtonCostLabelPatch
    {
        // Looked up once by reflection; when the lookup returns null, the matching label is left
        // alone.
        static readonly FieldInfo CostField = GameSurface.Field(typeof(UnitButton), "m_cost");
        static readonly FieldInfo CustomCostField = GameSurface.Field(typeof(UnitButton), "m_customUnitCost");

        // Runs after SetupUnit has written the vanilla price, and writes one DisplayCost string
        // into both the normal and the custom-cost label so the two agree; units that are not
        // discounted keep the game's own text.
        static void Postfix(UnitButton __instance, UnitButton.UnitButtonData unitButtonData)
        {
            if (!RoguelikeState.BattleActive || unitButtonData == null || unitButtonData.unit == null) return;
            try
            {
                if (!FactionBonusEffects.IsDiscounted(unitButtonData.unit)) return;
                string text = FactionBonusEffects.DisplayCost(unitButtonData.unit).ToString();
                var cost = CostField != null ? CostField.GetValue(__instance) as TMPro.TextMeshProUGUI : null;
                if (cost != null) cost.text = text;
                var custom = CustomCostField != null ? CustomCostField.GetValue(__instance) as TMPro.TextMeshProUGUI : null;
                if (custom != null) custom.text = text;
            }
            catch (Exception ex) { PatchGuard.Report("UnitButtonCostLabel", ex); }
        }
    }

    [HarmonyPatch(typeof(UnitInfoBar), "SetUnitInfo")]
    static class UnitInfoBarCostLabelPatch
    {
        static readonly FieldInfo CostField = GameSurface.Field(typeof(UnitInfoBar), "unitCost");

        static void Postfix(UnitInfoBar __instance, UnitBlueprint blueprint)
        {
            if (!RoguelikeState.BattleActive || blueprint == null) return;
            try
            {
                var cost = CostField != null ? CostField.GetValue(__instance) as TMPro.TMP_Text : null;
                if (cost == null || string.IsNullOrEmpty(cost.text) || cost.text == "-") return; // spinner phase
                if (!FactionBonusEffects.IsDiscounted(blueprint)) return;
                cost.text = FactionBonusEffects.DisplayCost(blueprint).ToString();
            }
            catch (Exception ex) { PatchGuard.Report("UnitInfoBarCostLabel", ex); }
        }
    }

    [HarmonyPatch(typeof(BattleRadialButton), "UpdateData")]
    static class RadialButtonCostLabelPatch
    {
        static readonly FieldInfo CostField = GameSurface.Field(typeof(BattleRadialButton), "costLabel");

        // Entries backed by a blueprint get their discounted cost; other entries keep
        // UpdateData's own string.
        static void Postfix(BattleRadialButton __instance, IDatabaseEntity data)
        {
            var blueprint = data as UnitBlueprint;
            if (!RoguelikeState.BattleActive || blueprint == null) return;
            try
            {
                var cost = CostField != null ? CostField.GetValue(__instance) as TMPro.TMP_Text : null;
                if (cost == null || string.IsNullOrEmpty(cost.text)) return;
                if (!FactionBonusEffects.IsDiscounted(blueprint)) return;
                cost.text = FactionBonusEffects.DisplayCost(blueprint).ToString();
            }
            catch (Exception ex) { PatchGuard.Report("RadialButtonCostLabel", ex); }
        }
    }

    /// <summary>Per-unit faction bonuses and artifact multipliers, applied in a Postfix on the
    /// spawn event.</summary>
    [HarmonyPatch(typeof(BaseGameMode), "OnUnitSpawned")]
    static class FactionBonusSpawnPatch
    {
        /// <summary>
        /// Runs after the game's own spawn handling. ApplyToUnit scales Team2 units by superiority
        /// and the enemy item multipliers, and scales player units by items and faction bonuses.
        /// </summary>
        static void Postfix(Unit unit, Team team)
        {
            if (!RoguelikeState.BattleActive) return;
            try { FactionBonusEffects.ApplyToUnit(unit, team); }
            catch (Exception ex) { PatchGuard.Report("FactionBonusSpawn", ex); }
        }
    }

    /// <summary>Records which blueprint is being brushed in, so PlaceUnit's downstream
    /// Budget.CanAfford(Team, int) call — which itself carries no unit — can apply that
    /// unit's faction cost discount. The previous context is restored afterwards.</summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
    static class PlaceUnitCostContextPatch
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix. Because the prior blueprint is
        /// saved and put back, rather than cleared, an enclosing call keeps its pending blueprint
        /// if placements nest.
        /// </summary>
        static void Prefix(UnitBlueprint blueprint, out UnitBlueprint __state)
        {
            __state = FactionBonusEffects.PendingCostBlueprint;
            FactionBonusEffects.PendingCostBlueprint = blueprint;
        }

        static void Postfix(UnitBlueprint __state)
        {
            FactionBonusEffects.PendingCostBlueprint = __state;
        }
    }

    /// <summary>RemoveUnit returns the sold unit's blueprint through the same
    /// Budget.ReturnAmount(Team, int) gate, with no budget parameter of its own to read it
    /// from — mirrors PlaceUnitInternal's two steps, keyed off the unit being removed.</summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), "RemoveUnitInternal")]
    static class RemoveUnitCostContextPatch
    {
        static void Prefix(Unit unit, out UnitBlueprint __state)
        {
            __state = FactionBonusEffects.PendingCostBlueprint;
            // A null unit leaves no pending blueprint, so ScaleCost passes the refund through
            // unchanged.
            FactionBonusEffects.PendingCostBlueprint = unit != null ? unit.unitBlueprint : null;
        }

        static void Postfix(UnitBlueprint __state)
        {
            FactionBonusEffects.PendingCostBlueprint = __state;
        }
    }

    /// <summary>Validation + affordability: the affordability check, the charge and the refund
    /// all use the discounted figure.</summary>
    [HarmonyPatch(typeof(BattleBudget), "CanAfford")]
    static class BudgetCanAffordPatch
    {
        /// <summary>
        /// Rewriting the ref parameter before the original runs makes the budget check compare
        /// against the discounted price. For example, 150 with a combined factor of 0.9 becomes
        /// Mathf.RoundToInt(135) = 135. Outside a battle, for Team2, or with no pending blueprint,
        /// the price passes through as it is.
        /// </summary>
        static void Prefix(Team team, ref int price)
        {
            price = FactionBonusEffects.ScaleCost(team, price);
        }
    }

    [HarmonyPatch(typeof(BattleBudget), "SpendAmount")]
    static class BudgetSpendPatch
    {
        static void Prefix(Team team, ref int amount)
        {
            // Charges the same figure CanAfford just approved, since both go through ScaleCost
            // with the same pending blueprint.
            amount = FactionBonusEffects.ScaleCost(team, amount);
        }
    }

    [HarmonyPatch(typeof(BattleBudget), "ReturnAmount")]
    static class BudgetReturnPatch
    {
        static void Prefix(Team team, ref int amount)
        {
            // The refund is discounted the same way, so while the run's multipliers are unchanged,
            // selling a unit returns what placing it cost.
            amount = FactionBonusEffects.ScaleCost(team, amount);
        }
    }
}
