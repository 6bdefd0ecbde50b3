/*
 * Applies the run's cost factor both to unit placement prices and to the prices shown for units.
 * ScaleCost acts only on the red team during an active battle, and only while PendingCostBlueprint
 * holds the unit being priced. DiscountAmount does the arithmetic for both paths.
 */
using Landfall.TABS;
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class CostRules
    {
        internal static UnitBlueprint PendingCostBlueprint;

        public static int ScaleCost(Team team, int amount)
        {
            if (!RoguelikeState.BattleActive || team != Team.Red) return amount;
            UnitBlueprint blueprint = PendingCostBlueprint;
            if (blueprint == null) return amount;
            try
            { return DiscountAmount(blueprint, amount); }
            catch (Exception ex) { Patches.PatchGuard.Report("ScaleCost", ex); return amount; }
        }

        public static int DiscountAmount(UnitBlueprint blueprint, int amount)
        {
            RoguelikeSession session = RoguelikeState.Current;
            if (session == null) return amount;
            string factionId = null;
            if (session.FactionBonuses != null && session.FactionBonuses.Count > 0)
                factionId = RunEffects.FactionIdOf(blueprint);
            float factor = RunEffects.CostFactor(session, factionId);
            if (factor == 1f) return amount;
            // A negative factor counts as zero, and a positive price never drops below 1. For
            // example, amount 7 at factor 0.05 gives 0.35, which rounds to 0 and is lifted to 1.
            int scaled = Mathf.RoundToInt(amount * Mathf.Max(0f, factor));

            if (amount > 0) return Mathf.Max(1, scaled);
            return scaled;
        }

        public static int DisplayCost(UnitBlueprint blueprint)
        {
            return blueprint == null ? 0 : DiscountAmount(blueprint, (int)blueprint.GetUnitCost());
        }

        public static bool IsDiscounted(UnitBlueprint blueprint)
        {
            return blueprint != null && DisplayCost(blueprint) != (int)blueprint.GetUnitCost();
        }
    }
}
