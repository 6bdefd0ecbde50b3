/*
 * Harmony prefixes that send every budget check, spend and refund through CostRules.ScaleCost for
 * the team involved, so all three see the same scaled price. The removal patch sets
 * CostRules.PendingCostBlueprint only for the length of RemoveUnitInternal, so any budget call
 * made during a removal runs while it is set.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.UnitPlacement;

namespace RoguelikeMode.Roguelike.Patches
{
    // Removal carries the unit blueprint. Stash it for the duration of the call
    // so the budget prefixes price by it, then restore the previous value.
    [HarmonyPatch(typeof(UnitPlacementBrush), "RemoveUnitInternal")]
    internal static class RemoveUnitCostContextPatch
    {
        private static void Prefix(Unit unit, out UnitBlueprint __state)
        {
            __state = CostRules.PendingCostBlueprint;
            CostRules.PendingCostBlueprint = unit != null ? unit.unitBlueprint : null;
        }

        /// <summary>
        /// A Harmony finalizer runs even when RemoveUnitInternal throws, so the stashed blueprint
        /// never outlives the call. Restoring the earlier value rather than null keeps a context
        /// set by an outer call.
        /// </summary>
        private static void Finalizer(UnitBlueprint __state)
        {
            CostRules.PendingCostBlueprint = __state;
        }
    }

    [HarmonyPatch(typeof(BattleBudget), nameof(BattleBudget.CanAfford))]
    internal static class BudgetCanAffordPatch
    {
        private static void Prefix(Team team, ref int price)
        {
            price = CostRules.ScaleCost(team, price);
        }
    }

    [HarmonyPatch(typeof(BattleBudget), nameof(BattleBudget.SpendAmount))]
    internal static class BudgetSpendPatch
    {
        /// <summary>
        /// Spend and refund are scaled the same way as CanAfford, so a refund returns what was
        /// charged as long as ScaleCost answers the same way both times.
        /// </summary>
        private static void Prefix(Team team, ref int amount)
        {
            amount = CostRules.ScaleCost(team, amount);
        }
    }

    [HarmonyPatch(typeof(BattleBudget), nameof(BattleBudget.ReturnAmount))]
    internal static class BudgetReturnPatch
    {
        private static void Prefix(Team team, ref int amount)
        {
            amount = CostRules.ScaleCost(team, amount);
        }
    }
}
