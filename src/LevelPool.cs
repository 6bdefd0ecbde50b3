/*
 * Ranks every unique campaign level by difficulty and draws levels near a requested difficulty for
 * the run. The first query builds a cached index from the content database. Each level gets an
 * army value (enemy cost minus half the allied cost), and its budget and army value are each
 * turned into average ranks over the pool, whose mean is its Score. Entries are sorted by Score,
 * grouped into tiers of equal Score and keyed by GUID, and the draw picks a tier by percentile and
 * samples inside it. The index is rebuilt only after InvalidateCaches clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using DM;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Landfall.TABS.UI;

using Landfall.TABS.GameState;

namespace RoguelikeMode.Roguelike
{
    // GUID-keyed level difficulty index. Levels are keyed by their Entity.GUID and
    // ranked by a blend of combat budget and estimated army value.
    public static class LevelPool
    {
        public const float LevelSampleDeviation = 0.05f;
        /// <summary>
        /// Scores are means of two ranks that are multiples of 0.5, so they are multiples of 0.25;
        /// this tolerance only absorbs float noise, and a tier holds exactly equal scores.
        /// </summary>
        private const float ScoreTierTolerance = 0.001f;
        /// <summary>
        /// Scores are multiplied by this and rounded to integers before being ranked for
        /// DifficultyPercent, so equal scores compare as equal integers; a Score of 2.75 becomes
        /// the key 2750.
        /// </summary>
        private const float ScoreKeyScale = 1000f;

        /// <summary>
        /// One row of the index, built once per unique level GUID and shared by rankedLevels,
        /// difficultyTiers and entryByLevel.
        /// </summary>
        public class LevelDifficultyEntry
        {
            public TABSCampaignLevelAsset Level;
            public int Budget;
            public int ArmyValue;
            public float Score;   // combined budget+army-value rank; drives tier/sort
            public int Tier;      // difficulty tier (same-Score levels share one)
            // 0 = easiest .. 100 = hardest, an average-rank percentile of Score.
            public int DifficultyPercent;
        }

        private static List<LevelDifficultyEntry> rankedLevels;
        // Equal-Score levels share a tier so they are interchangeable within it;
        // sampling steps one tier at a time.
        private static List<List<LevelDifficultyEntry>> difficultyTiers;
        /// <summary>
        /// GUID lookup for ArmyValueOf and DifficultyPercentOf, filled in the same pass that
        /// assigns tiers.
        /// </summary>
        private static Dictionary<DatabaseID, LevelDifficultyEntry> entryByLevel;

        /// <summary>
        /// The enemy side is the level's BlueUnits and the player's side its RedUnits; a null level
        /// gives a null army.
        /// </summary>
        private static TABSCampaignLevelAsset.TABSLayoutUnit[] ArmyOf(TABSCampaignLevelAsset level, bool enemy)
        {
            return level == null ? null : enemy ? level.BlueUnits : level.RedUnits;
        }

        public static int ArmyCost(TABSCampaignLevelAsset level, bool enemy)
        {
            TABSCampaignLevelAsset.TABSLayoutUnit[] army = ArmyOf(level, enemy);
            if (army == null) return 0;
            // Sums into a long and converts once at the end; null layout entries and entries
            // without a blueprint add nothing, and a missing army costs 0.
            long total = 0;
            foreach (TABSCampaignLevelAsset.TABSLayoutUnit unit in army)
            {
                if (unit == null || unit.m_unitBlueprint == null) continue;
                total += (long)unit.m_unitBlueprint.GetUnitCost(real: true);
            }
            return (int)total;
        }

        // Army value (offensive power) with allies counted at half cost.
        public static int ComputeArmyValue(TABSCampaignLevelAsset level)
        {
            int offense = ArmyCost(level, enemy: true);
            int allies = ArmyCost(level, enemy: false);
            // Allied cost is halved with integer division before subtracting, and the result never
            // drops below zero: enemies 1000 and allies 300 give 1000 - 150 = 850, while allies of
            // 3000 give 0.
            return Mathf.Max(0, offense - allies / 2);
        }

        // Drop the cached index so the next query rebuilds it.
        public static void InvalidateCaches()
        {
            rankedLevels = null;
            difficultyTiers = null;
            entryByLevel = null;
        }

        public static int ArmyValueOf(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return 0;
            BuildDifficultyIndex();
            LevelDifficultyEntry entry;
            // Levels outside every campaign are not in the index, so their value is computed on
            // the spot instead of read from the cache.
            if (entryByLevel != null && entryByLevel.TryGetValue(level.Entity.GUID, out entry))
                return entry.ArmyValue;
            return ComputeArmyValue(level);
        }

        public class RosterEntry
        {
            public UnitBlueprint Unit;
            public int Count;
            public int TotalCost; // Count * unit cost, for the HUD cost display
        }

        // Per-blueprint counts of a level's army, biggest units first.
        public static List<RosterEntry> LevelRoster(TABSCampaignLevelAsset level, bool enemy)
        {
            // Rows are grouped by blueprint reference, so two layout units share a row only when
            // they point to the same blueprint object.
            Dictionary<UnitBlueprint, RosterEntry> byUnit = new Dictionary<UnitBlueprint, RosterEntry>();
            TABSCampaignLevelAsset.TABSLayoutUnit[] army = ArmyOf(level, enemy);
            if (army != null)
            {
                foreach (TABSCampaignLevelAsset.TABSLayoutUnit unit in army)
                {
                    if (unit == null || unit.m_unitBlueprint == null) continue;
                    UnitBlueprint bp = unit.m_unitBlueprint;
                    RosterEntry entry;
                    if (!byUnit.TryGetValue(bp, out entry))
                    {
                        entry = new RosterEntry { Unit = bp };
                        byUnit[bp] = entry;
                    }
                    entry.Count += 1;
                    // Each copy adds its own cost truncated to int, so TotalCost is a sum over the
                    // copies.
                    entry.TotalCost += (int)bp.GetUnitCost(real: true);
                }
            }
            // Most expensive blueprint first; equal costs fall back to ordinal name order, with a
            // missing entity sorting as an empty name, so the order is the same on every call.
            return byUnit.Values
                .OrderByDescending(e => e.Unit.GetUnitCost(real: true))
                .ThenBy(e => e.Unit.Entity != null ? e.Unit.Entity.Name : "", StringComparer.Ordinal)
                .ToList();
        }

        // Ranked list (easiest first). Equal blend of combat budget and estimated army
        // value, each rank-averaged over the whole pool; equal scores share a tier.
        public static List<LevelDifficultyEntry> RankedLevels()
        {
            BuildDifficultyIndex();
            // Returns the cached list itself, so any change a caller makes to it changes the index
            // for every later query.
            return rankedLevels;
        }

        // Competition-style average rank: ties share the mean of their [1..n] rank
        // positions, so the derived metrics stay independent of load order.
        private static float[] AverageRanks(int[] values)
        {
            // Indices ordered by their value; the loop then walks runs of equal values.
            int[] byValue = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
            float[] ranks = new float[values.Length];
            for (int i = 0; i < byValue.Length; )
            {
                int j = i;
                while (j + 1 < byValue.Length && values[byValue[j + 1]] == values[byValue[i]]) j++;
                // A run from sorted position i to j gets the 1-based mean (i+j)/2+1: values [5, 3,
                // 5, 8] put the two 5s at positions 1 and 2, both get 2.5, and the result is [2.5,
                // 1, 2.5, 4]. An empty input gives an empty array.
                float avg = (i + j) / 2f + 1f;
                for (int k = i; k <= j; k++) ranks[byValue[k]] = avg;
                i = j + 1;
            }
            return ranks;
        }

        // Exact-Entity (GUID) index of every unique campaign level: ranked easiest-first
        // by budget and estimated army value, with score-equal levels grouped into a tier.
        // Levels are deduped by GUID.
        private static void BuildDifficultyIndex()
        {
            // A non-null ranked list marks the index as built, so everything below runs once until
            // InvalidateCaches.
            if (rankedLevels != null) return;
            LandfallContentDatabase db = ContentDatabase.Instance().LandfallContentDatabase;
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            List<LevelDifficultyEntry> entries = new List<LevelDifficultyEntry>();
            foreach (TABSCampaignAsset campaign in db.GetCampaigns())
            {
                if (campaign == null || campaign.LevelsInCampaign == null) continue;
                foreach (TABSCampaignLevelAsset l in campaign.LevelsInCampaign)
                {
                    // A level listed in several campaigns is kept once, from the first campaign
                    // that lists it.
                    if (l == null || l.Entity == null || seen.Contains(l.Entity.GUID)) continue;
                    seen.Add(l.Entity.GUID);
                    entries.Add(new LevelDifficultyEntry { Level = l, Budget = l.m_budget, ArmyValue = ComputeArmyValue(l) });
                }
            }

            // Blend two independent difficulty signals, each rank-averaged over the
            // whole pool: combat budget and the level's army value.
            float[] budgetRanks = AverageRanks(entries.Select(e => e.Budget).ToArray());
            float[] armyRanks = AverageRanks(entries.Select(e => e.ArmyValue).ToArray());
            for (int i = 0; i < entries.Count; ++i)
                entries[i].Score = (budgetRanks[i] + armyRanks[i]) / 2f;
            float[] rank = AverageRanks(entries.Select(e => Mathf.RoundToInt(e.Score * ScoreKeyScale)).ToArray());
            for (int i = 0; i < entries.Count; ++i)
                entries[i].DifficultyPercent = entries.Count > 1 ? Mathf.RoundToInt((rank[i] - 1f) / (entries.Count - 1) * 100f) : 0;

            // Easiest first; equal scores are ordered by entity name, so order and tiers do not
            // depend on campaign order.
            rankedLevels = entries.OrderBy(e => e.Score).ThenBy(e => e.Level.Entity.Name).ToList();

            difficultyTiers = new List<List<LevelDifficultyEntry>>();
            entryByLevel = new Dictionary<DatabaseID, LevelDifficultyEntry>();
            List<LevelDifficultyEntry> currentTier = null;
            foreach (LevelDifficultyEntry e in rankedLevels)
            {
                // A new tier starts whenever the Score differs from the first entry of the current
                // tier, so Tier numbers rise along rankedLevels and match indices in
                // difficultyTiers.
                if (currentTier == null || Math.Abs(currentTier[0].Score - e.Score) > ScoreTierTolerance)
                {
                    currentTier = new List<LevelDifficultyEntry>();
                    difficultyTiers.Add(currentTier);
                }
                e.Tier = difficultyTiers.Count - 1;
                currentTier.Add(e);
                entryByLevel[e.Level.Entity.GUID] = e;
            }
        }

        public static List<TABSCampaignLevelAsset> DrawLevelsByDifficulty(System.Random rand, int count, RoguelikeSession session, float percentile, float deviation, ICollection<string> exclude = null)
        {
            BuildDifficultyIndex();
            List<TABSCampaignLevelAsset> result = new List<TABSCampaignLevelAsset>();
            // An empty pool gives an empty result; this also keeps the index lookup below in
            // range.
            if (rankedLevels.Count == 0) return result;
            HashSet<DatabaseID> offered = new HashSet<DatabaseID>();
            if (exclude != null)
            {
                foreach (string rawId in exclude)
                {
                    // Excluded IDs that fail to parse are ignored; the rest join the same set that
                    // stops one call from repeating a level.
                    if (CardPools.TryParseId(rawId, out DatabaseID excluded)) offered.Add(excluded);
                }
            }

            for (int i = 0; i < count; ++i)
            {
                // The target is the percentile moved by a uniform offset between -deviation and
                // +deviation, then clamped to [0, 1].
                float pick = percentile + (float)(rand.NextDouble() * 2.0 - 1.0) * deviation;
                if (pick < 0f) pick = 0f;
                if (pick > 1f) pick = 1f;

                // Anchor on the difficulty of the ranked level nearest the pick, then
                // sample uniformly from that difficulty tier — levels with identical
                // Score are interchangeable, so a whole tier is one step, not one lucky
                // neighbour. Fall back to adjacent tiers only when a tier has nothing
                // left to offer.
                int approx = (int)Math.Round(pick * (rankedLevels.Count - 1));
                // With 41 levels a pick of 0.5 maps to index 20 (Math.Round sends halves to the
                // even neighbour), and that entry's tier becomes the anchor.
                int tier = rankedLevels[approx].Tier;
                List<LevelDifficultyEntry> candidates = EligibleInTier(tier, session, offered);
                // The search widens one tier at a time, trying the easier tier before the harder
                // one at each distance, and stops at the first distance that yields anything.
                for (int k = 1; candidates.Count == 0 && k < difficultyTiers.Count; k++)
                {
                    if (tier - k >= 0) candidates.AddRange(EligibleInTier(tier - k, session, offered));
                    if (candidates.Count == 0 && tier + k < difficultyTiers.Count) candidates.AddRange(EligibleInTier(tier + k, session, offered));
                }

                // Once every tier is exhausted the draw stops early, so the result can hold fewer
                // than count levels; a count of zero or less returns an empty list.
                if (candidates.Count == 0) break;

                LevelDifficultyEntry chosen = candidates[rand.Next(candidates.Count)];
                // Recording the pick keeps later draws in this call from offering it again.
                offered.Add(chosen.Level.Entity.GUID);
                result.Add(chosen.Level);
            }
            return result;
        }

        public static int DifficultyPercentOf(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return 0;
            BuildDifficultyIndex();
            LevelDifficultyEntry entry;
            // Levels not in the index report 0, the same as the easiest level.
            return entryByLevel.TryGetValue(level.Entity.GUID, out entry) ? entry.DifficultyPercent : 0;
        }

        private static List<LevelDifficultyEntry> EligibleInTier(int tierIndex, RoguelikeSession session, HashSet<DatabaseID> offered)
        {
            List<LevelDifficultyEntry> eligible = new List<LevelDifficultyEntry>();
            foreach (LevelDifficultyEntry entry in difficultyTiers[tierIndex])
            {
                if (offered.Contains(entry.Level.Entity.GUID)) continue;
                // Levels the session has already played are skipped, compared by the string form
                // of the GUID that CardPools produces.
                if (session != null && session.PlayedLevelIds != null &&
                    session.PlayedLevelIds.Contains(CardPools.IdToString(entry.Level.Entity.GUID))) continue;
                eligible.Add(entry);
            }
            return eligible;
        }
    }
}
