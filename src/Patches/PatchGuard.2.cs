using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AchievementSystem;
using Landfall.TABS.GameMode;

namespace RoguelikeMode.Roguelike.Patches
{
    /// <summary>Every postfix of this mod's own guards/effects calls <see cref="Report"/> instead of
    /// swallowing a throw into <c>catch { }</c>: each site's first few occurrences are logged at
    /// error level, so a patch that starts failing on a TABS update stops looking like vanilla.</summary>
    public static class PatchGuard
    {
        const int LoggedPerSite = 3;

        static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        public static void Report(string site, Exception e)
        {
            int count;
            lock (counts)
            {
                counts.TryGetValue(site, out count);
                counts[site] = count = count + 1;
            }
            if (count <= LoggedPerSite)
                Log.Error("Patch " + site + " threw (" + count + (count == LoggedPerSite ? ", further reports suppressed" : "")
                    + "); vanilla behaviour used instead: " + e);
        }

        /// <summary>Snapshot of site → count, for the patch report.</summary>
        public static Dictionary<string, int> Counts()
        {
            lock (counts) return new Dictionary<string, int>(counts);
        }
    }

    /// <summary>Applies every patch by hand and reports which ones did not take. Each class is
    /// patched on its own, so one failure does not strand the patches after it; failures of the
    /// critical roguelike gates are recorded separately.</summary>
    public static class PatchRegistry
    {
        struct Entry
        {
            public readonly Type Type;
            public readonly PatchTier Tier;
            public Entry(Type type, PatchTier tier) { Type = type; Tier = tier; }
        }

        // Tagged so the report can say which ones are required for a run to be correct.
        static readonly Entry[] Patches =
        {
            new Entry(typeof(OnWinnerDecidedPatch), PatchTier.Critical),
            new Entry(typeof(RedirectContinuePatch), PatchTier.Critical),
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
            new Entry(typeof(UnitButtonCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(UnitInfoBarCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(RadialButtonCostLabelPatch), PatchTier.Feature),
            new Entry(typeof(FactionBonusSpawnPatch), PatchTier.Feature),
            new Entry(typeof(PlaceUnitCostContextPatch), PatchTier.Feature),
            new Entry(typeof(RemoveUnitCostContextPatch), PatchTier.Feature),
            new Entry(typeof(BudgetCanAffordPatch), PatchTier.Feature),
            new Entry(typeof(BudgetSpendPatch), PatchTier.Feature),
            new Entry(typeof(BudgetReturnPatch), PatchTier.Feature),
            new Entry(typeof(CodeAnimationReleaseGuard), PatchTier.Guard),
            new Entry(typeof(PooledReleaseGuard), PatchTier.Guard),
        };

        public static readonly List<string> Failures = new List<string>();

        /// <summary>Failures of Critical patches — the roguelike's own gates.</summary>
        public static readonly List<string> CriticalFailures = new List<string>();

        public static int Total { get { return Patches.Length; } }
        public static int Applied { get; private set; }

        public static void ApplyAll(Harmony harmony)
        {
            Applied = 0;
            Failures.Clear();
            CriticalFailures.Clear();
            foreach (var entry in Patches)
            {
                string name = entry.Type.Name;
                try
                {
                    if (harmony.CreateClassProcessor(entry.Type).Patch() == null)
                        throw new InvalidOperationException("class carries no [HarmonyPatch] annotation");
                    Applied++;
                }
                catch (Exception e)
                {
                    Failures.Add(name);
                    if (entry.Tier == PatchTier.Critical) CriticalFailures.Add(name);
                    Log.Error("Patch " + name + " (" + entry.Tier + ") failed to apply: " + Describe(e));
                }
            }
            string summary = "Patches applied: " + Applied + "/" + Patches.Length;
            if (Failures.Count > 0) summary += "; failed: " + string.Join(", ", Failures.ToArray());
            if (Failures.Count == 0) Log.Info(summary); else Log.Warn(summary);
        }

        /// <summary>Harmony wraps annotation errors in TargetInvocationException / HarmonyException
        /// whose own message can be blank — walk to the root message so the log explains itself.</summary>
        static string Describe(Exception e)
        {
            var root = e;
            while (root.InnerException != null) root = root.InnerException;
            return root != e ? e.Message + " <- " + root.Message : e.Message;
        }
    }
}
