/*
 * Applies the mod's Harmony patch classes one at a time from a fixed table, so one class failing
 * to apply leaves the rest in place. Each failure is logged with its tier and recorded by class
 * name. Failures in Critical entries are also kept in a second list that callers can read after
 * ApplyAll. Applied, Failures and CriticalFailures describe only the latest ApplyAll, because it
 * resets them first.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace RoguelikeMode.Roguelike.Patches
{
    /// <summary>
    /// The registry treats only Critical differently: those failures also go to CriticalFailures,
    /// and the other tiers are logged and recorded alike.
    /// </summary>
    public enum PatchTier
    {
        // Restore-on-win, result handling, roster gate, unit cap. A throw here is a gameplay bug.
        Critical,

        // Gameplay features and cosmetics; a failure is reported but not critical.
        Feature,

        // Guards that skip releasing destroyed objects and swallow the
        // exceptions the engine already recovered from.
        Guard,

        Dev,
    }

    public static class PatchRegistry
    {
        /// <summary>
        /// Pairs a patch class with the tier that decides how its failure is recorded.
        /// </summary>
        private struct Entry
        {
            public readonly Type Type;
            public readonly PatchTier Tier;

            public Entry(Type type, PatchTier tier)
            {
                Type = type;
                Tier = tier;
            }
        }

        /// <summary>
        /// Entries are applied in this order, and Total is this array's length, so adding an entry
        /// changes both what ApplyAll tries and the count in its summary. The tier never affects
        /// whether or when an entry is applied. The table holds 51 entries: 11 Critical, 38 Feature
        /// and 2 Guard.
        /// </summary>
        private static readonly Entry[] Patches =
        {
            new Entry(typeof(OnWinnerDecidedPatch), PatchTier.Critical),
            new Entry(typeof(RedirectContinuePatch), PatchTier.Critical),
            new Entry(typeof(TabContinuePatch), PatchTier.Critical),
            new Entry(typeof(EndScreenBattleInputPatch), PatchTier.Critical),
            new Entry(typeof(IsAllowedPatch), PatchTier.Critical),
            new Entry(typeof(HideNonRosterUnitsPatch), PatchTier.Critical),
            new Entry(typeof(PlaceUnitLimitPatch), PatchTier.Critical),
            new Entry(typeof(OnUnitSpawnedPatch), PatchTier.Critical),
            new Entry(typeof(OnUnitRemovedPatch), PatchTier.Critical),
            new Entry(typeof(FactionBarPatch), PatchTier.Critical),
            new Entry(typeof(UI.InterfaceStateManagerFreezePatch), PatchTier.Critical),
            new Entry(typeof(AnalyticsGuard), PatchTier.Feature),
            new Entry(typeof(AchievementGuard1), PatchTier.Feature),
            new Entry(typeof(AchievementGuard2), PatchTier.Feature),
            new Entry(typeof(StreakGuard), PatchTier.Feature),
            new Entry(typeof(SceneMapButtonHidePatch), PatchTier.Feature),
            new Entry(typeof(MapSelectionOpenGuard), PatchTier.Feature),
            new Entry(typeof(MapSelectorOpenGuard), PatchTier.Feature),
            new Entry(typeof(LevelSelectionLoadGuard), PatchTier.Feature),
            new Entry(typeof(LevelReloadGuard), PatchTier.Feature),
            new Entry(typeof(UnitButtonCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(UnitInfoBarCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(RadialButtonCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(FactionBonusSpawnPatch), PatchTier.Feature),
            new Entry(typeof(PlaceUnitCostContextPatch), PatchTier.Feature),
            new Entry(typeof(RemoveUnitCostContextPatch), PatchTier.Feature),
            new Entry(typeof(BudgetCanAffordPatch), PatchTier.Feature),
            new Entry(typeof(BudgetSpendPatch), PatchTier.Feature),
            new Entry(typeof(BudgetReturnPatch), PatchTier.Feature),
            new Entry(typeof(SpookySwordOwnerPatch), PatchTier.Feature),
            new Entry(typeof(SpookySwordDamagePatch), PatchTier.Feature),
            new Entry(typeof(EnemyDamagePatch), PatchTier.Feature),
            new Entry(typeof(DamageSourcePatch), PatchTier.Feature),
            new Entry(typeof(BattleDeathPatch), PatchTier.Feature),
            new Entry(typeof(DarkHandOwnerPatch), PatchTier.Feature),
            new Entry(typeof(MeleeEffectOwnerPatch), PatchTier.Feature),
            new Entry(typeof(ShatterPieceOwnerPatch), PatchTier.Feature),
            new Entry(typeof(KillCreditPatch), PatchTier.Feature),
            new Entry(typeof(EnemyLayoutPatch), PatchTier.Feature),
            new Entry(typeof(GoldenTeamColorPatch), PatchTier.Feature),
            new Entry(typeof(EnemyPlacingPatch), PatchTier.Feature),
            new Entry(typeof(EnemyModifierSpawnPatch), PatchTier.Feature),
            new Entry(typeof(DotImmunityPatch), PatchTier.Feature),
            new Entry(typeof(MutedDotUpdatePatch), PatchTier.Feature),
            new Entry(typeof(EnemyModifierDamagePatch), PatchTier.Feature),
            new Entry(typeof(HauntedDeathPatch), PatchTier.Feature),
            new Entry(typeof(FreezeImmunityPatch), PatchTier.Feature),
            new Entry(typeof(GamingAimPatch), PatchTier.Feature),
            new Entry(typeof(ShockBoltHitPatch), PatchTier.Feature),
            new Entry(typeof(CodeAnimationReleaseGuard), PatchTier.Guard),
            new Entry(typeof(PooledReleaseGuard), PatchTier.Guard),
        };

        /// <summary>
        /// Class names of failed entries in table order. criticalFailures is the subset holding the
        /// Critical-tier names.
        /// </summary>
        private static readonly List<string> failures = new List<string>();
        private static readonly List<string> criticalFailures = new List<string>();

        public static int Total
        {
            get { return Patches.Length; }
        }

        /// <summary>
        /// Every entry either raises Applied or adds to failures, so Total minus Applied always
        /// equals the failure count of the last run.
        /// </summary>
        public static int Applied { get; private set; }

        /// <summary>
        /// Returns the backing list itself, not a copy, so it changes when ApplyAll runs again.
        /// </summary>
        internal static IReadOnlyList<string> Failures
        {
            get { return failures; }
        }

        public static IReadOnlyList<string> CriticalFailures
        {
            get { return criticalFailures; }
        }

        /// <summary>
        /// A second call resets the counters and lists and then tries every entry again. Nothing is
        /// unpatched here first.
        /// </summary>
        public static void ApplyAll(Harmony harmony)
        {
            Applied = 0;
            failures.Clear();
            criticalFailures.Clear();

            foreach (Entry entry in Patches)
            {
                string name = entry.Type.Name;
                try
                {
                    // Harmony's class processor returns null for a type with no patch annotation.
                    // That would otherwise count as a success, so it is turned into an exception
                    // and takes the normal failure path.
                    if (harmony.CreateClassProcessor(entry.Type).Patch() == null)
                        throw new InvalidOperationException("class carries no [HarmonyPatch] annotation");
                    Applied++;
                }
                catch (Exception e)
                {
                    failures.Add(name);
                    // A name is always added to failures, and is added to criticalFailures as well
                    // only when its tier is Critical.
                    if (entry.Tier == PatchTier.Critical)
                        criticalFailures.Add(name);
                    Log.Error("Patch " + name + " (" + entry.Tier + ") failed to apply: " + Describe(e));
                }
            }

            // With two failures this reads "Patches applied: 49/51; failed: X, Y" and is logged as
            // a warning. With no failures it is a debug line.
            string summary = "Patches applied: " + Applied + "/" + Patches.Length;
            if (failures.Count > 0)
                summary += "; failed: " + string.Join(", ", failures);

            if (failures.Count == 0)
                Log.Debug(summary);
            else
                Log.Warn(summary);
        }

        /// <summary>
        /// Walks InnerException to the deepest cause. It returns the outer message alone when there
        /// is no inner exception, and otherwise the outer and deepest messages joined by " &lt;- ".
        /// Any messages in between are dropped.
        /// </summary>
        private static string Describe(Exception e)
        {
            Exception inner = e;
            while (inner.InnerException != null)
                inner = inner.InnerException;

            if (!ReferenceEquals(inner, e))
                return e.Message + " <- " + inner.Message;
            return e.Message;
        }
    }
}
