using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Weighted draw tables for the roguelike reward choices.
    ///
    /// Units: cheap units are more common than expensive ones. Secret units
    /// only appear once they are unlocked. Units owned by special factions
    /// (Secret, Legacy, the Fantasy ones) are rarer still.
    /// </summary>
    public static class CardPools
    {
        /// <summary>How much rarer units owned by the special factions are.</summary>
        public const float SpecialWeightMultiplier = 0.25f;

        /// <summary>How far a level draw may sample around the player's difficulty percentile.</summary>
        public const float LevelSampleDeviation = 0.05f;

        /// <summary>The cash bonus percent added per difficulty step of a level reward.</summary>
        public const int CashBonusStepPercent = 10;

        /// <summary>The most difficulty skulls a level reward card shows.</summary>
        public const int MaxSkulls = 3;

        /// <summary>The flat income a level pays before the difficulty bonus.</summary>
        public const int LevelBaseIncome = 50;

        /// <summary>The faction whose icon is used for the difficulty skulls.</summary>
        public const string SkullFactionName = "FACTION_HALLOWEEN";
        private static Faction skullFaction;
        private static bool skullTried;

        /// <summary>Mod-provided factions always count as playable factions.</summary>
        public static bool IsModFaction(Faction faction)
        {
            return faction != null && faction.Entity != null && faction.Entity.GUID.m_modID != 0;
        }

        /// <summary>Player-selectable factions: the base game's FACTION_* ones plus any mod factions.</summary>
        private static bool IsPlayableFaction(Faction faction)
        {
            if (faction == null || faction.Entity == null) return false;
            return (faction.Entity.Name != null && faction.Entity.Name.StartsWith("FACTION_")) || IsModFaction(faction);
        }

        public static string IdToString(DatabaseID id)
        {
            return id.m_modID + ":" + id.m_ID;
        }

        public static DatabaseID ParseId(string id)
        {
            string[] parts = id.Split(':');
            return new DatabaseID(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public static UnitBlueprint GetUnit(string id)
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprint(ParseId(id));
        }

        public static TABSCampaignLevelAsset GetLevel(string id)
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetCampaignLevel(ParseId(id));
        }

        /// <summary>Everything in the content database that can appear in a player's army.</summary>
        public static IEnumerable<Faction> PlayableFactions()
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetFactions()
                .Where(f => f != null && f.Entity != null && f.m_displayFaction && IsPlayableFaction(f));
        }

        /// <summary>
        /// Every unit of one faction that can appear in a player's army and has
        /// been earned: non-free, not secret, or secret but already unlocked
        /// through the base game's achievements. Shared between the reward pool
        /// and the roster listing so the two never drift apart.
        /// </summary>
        private static IEnumerable<UnitBlueprint> EligibleUnits(Faction faction, ISaveLoaderService save, HashSet<DatabaseID> seen)
        {
            if (faction == null || faction.Units == null) yield break;
            foreach (UnitBlueprint unit in faction.Units)
            {
                if (unit == null || unit.Entity == null || seen.Contains(unit.Entity.GUID)) continue;
                seen.Add(unit.Entity.GUID);
                if (unit.GetUnitCost(true) == 0) continue;
                if (unit.IsSecret && save != null && !save.HasUnlockedSecret(unit.Entity.UnlockKey)) continue;
                yield return unit;
            }
        }

        /// <summary>The ids of every non-free unit of a faction (for the roster view).</summary>
        public static List<string> RosterUnitIds(Faction faction)
        {
            List<string> ids = new List<string>();
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            foreach (UnitBlueprint unit in EligibleUnits(faction, null, seen))
            {
                ids.Add(IdToString(unit.Entity.GUID));
            }

            return ids;
        }

        /// <summary>How many units the generator's pool may draw from.</summary>
        public static int PoolUnitCount(Faction faction)
        {
            ISaveLoaderService save = ServiceLocator.GetService<ISaveLoaderService>();
            return EligibleUnits(faction, save, new HashSet<DatabaseID>()).Count();
        }

        /// <summary>
        /// Every eligible unit with its draw weight: cheap units are common,
        /// costly ones rare (relative weight (1000 / cost) ^ 0.75, cost at least
        /// 50), and units owned by a special faction are rarer on top of that.
        /// </summary>
        public static List<KeyValuePair<UnitBlueprint, float>> WeightedUnitPool()
        {
            ISaveLoaderService save = ServiceLocator.GetService<ISaveLoaderService>();
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            List<KeyValuePair<UnitBlueprint, float>> pool = new List<KeyValuePair<UnitBlueprint, float>>();
            foreach (Faction faction in PlayableFactions())
            {
                bool special = SpecialFactions.Contains(faction.Entity.Name);
                foreach (UnitBlueprint unit in EligibleUnits(faction, save, seen))
                {
                    float weight = (float)Math.Pow(1000.0 / Math.Max(50u, unit.GetUnitCost(true)), 0.75);
                    if (special) weight *= SpecialWeightMultiplier;
                    weight *= FactionBonuses.LuckWeightMultiplier(RoguelikeState.Current, FactionBonuses.IdOf(PrimaryFactionForUnit(unit)));
                    pool.Add(new KeyValuePair<UnitBlueprint, float>(unit, weight));
                }
            }
            return pool;
        }

        /// <summary>
        /// Draws units without replacement. Excluded entries (by id string) are skipped.
        /// </summary>
        public static List<UnitBlueprint> DrawUnits(System.Random rand, int count, ICollection<string> exclude = null)
        {
            List<KeyValuePair<UnitBlueprint, float>> pool = WeightedUnitPool();
            if (exclude != null && exclude.Count > 0)
            {
                pool.RemoveAll(p => exclude.Contains(IdToString(p.Key.Entity.GUID)));
            }

            List<UnitBlueprint> picks = new List<UnitBlueprint>();
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                float total = pool.Sum(p => p.Value);
                double roll = rand.NextDouble() * total;
                int chosen = pool.Count - 1;
                double acc = 0;
                for (int j = 0; j < pool.Count; j++)
                {
                    acc += pool[j].Value;
                    if (roll <= acc) { chosen = j; break; }
                }
                picks.Add(pool[chosen].Key);
                pool.RemoveAt(chosen);
            }
            return picks;
        }

        /// <summary>The raw summed unit cost of a campaign level (uncached).</summary>
        public static int ComputeArmyValue(TABSCampaignLevelAsset level)
        {
            if (level == null || level.BlueUnits == null) return 0;
            long value = 0;
            foreach (var u in level.BlueUnits)
            {
                if (u == null || u.m_unitBlueprint == null) continue;
                value += u.m_unitBlueprint.GetUnitCost(true);
            }
            return (int)value;
        }

        /// <summary>
        /// The faction whose units dominate a campaign level's blue army (by
        /// total cost, ties to the lowest faction index). Cached.
        /// </summary>
        private static readonly Dictionary<DatabaseID, Faction> dominantFactionCache = new Dictionary<DatabaseID, Faction>();

        public static Faction DominantFaction(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return null;
            if (dominantFactionCache.TryGetValue(level.Entity.GUID, out Faction cached)) return cached;
            Dictionary<DatabaseID, long> totals = new Dictionary<DatabaseID, long>();
            Dictionary<DatabaseID, Faction> factionById = new Dictionary<DatabaseID, Faction>();
            if (level.BlueUnits != null)
            {
                foreach (var u in level.BlueUnits)
                {
                    if (u == null || u.m_unitBlueprint == null) continue;
                    Faction f = PrimaryFactionForUnit(u.m_unitBlueprint);
                    if (f == null || f.Entity == null) continue;
                    DatabaseID id = f.Entity.GUID;
                    factionById[id] = f;
                    totals.TryGetValue(id, out long sum);
                    totals[id] = sum + u.m_unitBlueprint.GetUnitCost(true);
                }
            }
            Faction best = factionById.Values
                .OrderByDescending(f => totals[f.Entity.GUID])
                .ThenBy(f => f.index)
                .FirstOrDefault();
            dominantFactionCache[level.Entity.GUID] = best;
            return best;
        }

        /// <summary>The raw summed unit cost of a campaign level (cached for ranked levels).</summary>
        public static int ArmyValueOf(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return 0;
            BuildDifficultyIndex();
            if (entryByLevel != null && entryByLevel.TryGetValue(level.Entity.GUID, out LevelDifficultyEntry entry))
            {
                return entry.ArmyValue;
            }
            return ComputeArmyValue(level);
        }

        /// <summary>A campaign level's measured difficulty: the average of its budget rank and its army-value rank across all levels.</summary>
        public class LevelDifficultyEntry
        {
            public TABSCampaignLevelAsset Level;
            public int Budget;
            public int ArmyValue;
            public float RankBudget;
            public float RankArmy;
            public float Score;
            public int Tier;
        }

        /// <summary>
        /// Every real campaign level ranked by measured difficulty (lowest first):
        /// the score is the average of the budget rank and the army-value rank.
        /// </summary>
        public static List<LevelDifficultyEntry> RankedLevels()
        {
            BuildDifficultyIndex();
            return rankedLevels;
        }

        /// <summary>1-based ascending ranks with ties sharing the average rank.</summary>
        private static float[] AverageRanks(int[] values)
        {
            int[] order = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
            float[] ranks = new float[values.Length];
            int p = 0;
            while (p < order.Length)
            {
                int q = p;
                while (q + 1 < order.Length && values[order[q + 1]] == values[order[p]]) q++;
                float rank = (p + q) / 2f + 1f;
                for (int k = p; k <= q; k++) ranks[order[k]] = rank;
                p = q + 1;
            }
            return ranks;
        }

        private static List<LevelDifficultyEntry> rankedLevels;

        /// <summary>
        /// Levels grouped into difficulty tiers: consecutive ranked levels whose
        /// scores are within a hair's breadth become one tier. Tiers are the
        /// granularity the roguelike draws at.
        /// </summary>
        private static List<List<LevelDifficultyEntry>> difficultyTiers;
        private static Dictionary<DatabaseID, LevelDifficultyEntry> entryByLevel;

        private static void BuildDifficultyIndex()
        {
            if (rankedLevels != null) return;
            LandfallContentDatabase content = ContentDatabase.Instance().LandfallContentDatabase;
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            List<LevelDifficultyEntry> entries = new List<LevelDifficultyEntry>();
            foreach (TABSCampaignAsset campaign in content.GetCampaigns())
            {
                if (campaign == null || campaign.LevelsInCampaign == null) continue;
                foreach (TABSCampaignLevelAsset level in campaign.LevelsInCampaign)
                {
                    if (level == null || level.Entity == null || seen.Contains(level.Entity.GUID)) continue;
                    seen.Add(level.Entity.GUID);
                    entries.Add(new LevelDifficultyEntry
                    {
                        Level = level,
                        Budget = level.m_budget,
                        ArmyValue = ComputeArmyValue(level)
                    });
                }
            }

            float[] rankBudget = AverageRanks(entries.Select(e => e.Budget).ToArray());
            float[] rankArmy = AverageRanks(entries.Select(e => e.ArmyValue).ToArray());
            for (int i = 0; i < entries.Count; i++)
            {
                entries[i].RankBudget = rankBudget[i];
                entries[i].RankArmy = rankArmy[i];
                entries[i].Score = (rankBudget[i] + rankArmy[i]) * 0.5f;
            }
            rankedLevels = entries.OrderBy(e => e.Score).ThenBy(e => e.Level.Entity.Name).ToList();

            // Ranked levels whose scores are within 0.001 of the tier's first
            // level form a difficulty tier the roguelike draws from as a whole.
            difficultyTiers = new List<List<LevelDifficultyEntry>>();
            entryByLevel = new Dictionary<DatabaseID, LevelDifficultyEntry>();
            List<LevelDifficultyEntry> currentTier = null;
            foreach (LevelDifficultyEntry entry in rankedLevels)
            {
                if (currentTier == null || Math.Abs(currentTier[0].Score - entry.Score) > 0.001f)
                {
                    currentTier = new List<LevelDifficultyEntry>();
                    difficultyTiers.Add(currentTier);
                }
                entry.Tier = difficultyTiers.Count - 1;
                currentTier.Add(entry);
                entryByLevel[entry.Level.Entity.GUID] = entry;
            }
        }

        /// <summary>
        /// Draws distinct campaign levels for the reward choices from the tier
        /// nearest the player's current difficulty percentile, widening into
        /// neighbouring tiers when a tier runs out. Never a level the run already
        /// played.
        /// </summary>
        /// <param name="exclude">Level ids that must not be drawn.</param>
        public static List<TABSCampaignLevelAsset> DrawLevelsByDifficulty(System.Random rand, int count, RoguelikeSession session, float percentile, float deviation, ICollection<string> exclude = null)
        {
            BuildDifficultyIndex();
            List<TABSCampaignLevelAsset> picks = new List<TABSCampaignLevelAsset>();
            if (rankedLevels.Count == 0) return picks;
            HashSet<DatabaseID> offered = new HashSet<DatabaseID>();
            if (exclude != null)
            {
                foreach (string id in exclude)
                {
                    if (!string.IsNullOrEmpty(id)) offered.Add(ParseId(id));
                }
            }
            for (int i = 0; i < count; i++)
            {
                // Each card samples a difficulty near the player's percentile, so
                // the choices sit roughly together rather than in opposite ends of
                // the ranking.
                float sample = percentile + (float)(rand.NextDouble() * 2 - 1) * deviation;
                if (sample < 0f) sample = 0f; else if (sample > 1f) sample = 1f;
                int rankIndex = (int)Math.Round(sample * (rankedLevels.Count - 1));
                int tierIndex = rankedLevels[rankIndex].Tier;
                List<LevelDifficultyEntry> tier = EligibleInTier(tierIndex, session, offered);
                for (int step = 1; tier.Count == 0 && step < difficultyTiers.Count; step++)
                {
                    if (tierIndex - step >= 0) tier.AddRange(EligibleInTier(tierIndex - step, session, offered));
                    if (tier.Count == 0 && tierIndex + step < difficultyTiers.Count) tier.AddRange(EligibleInTier(tierIndex + step, session, offered));
                }
                if (tier.Count == 0) break;
                LevelDifficultyEntry pick = tier[rand.Next(tier.Count)];
                offered.Add(pick.Level.Entity.GUID);
                picks.Add(pick.Level);
            }
            return picks;
        }

        /// <summary>A level's measured difficulty score (average budget/army-value rank across every level; 0 for unknown ids).</summary>
        public static float ScoreOf(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return 0f;
            BuildDifficultyIndex();
            return entryByLevel.TryGetValue(level.Entity.GUID, out LevelDifficultyEntry entry) ? entry.Score : 0f;
        }

        /// <summary>
        /// The cash bonus tiers of the offered levels follow their difficulty:
        /// the lowest score earns nothing, the next 10%, the third 20%.
        /// </summary>
        public static int[] CashBonusPercents(IList<string> offeredIds)
        {
            float[] scores = new float[offeredIds.Count];
            for (int i = 0; i < offeredIds.Count; i++) scores[i] = ScoreOf(GetLevel(offeredIds[i]));
            List<float> distinct = offeredIds != null && offeredIds.Count > 0
                ? scores.Distinct().OrderBy(s => s).ToList()
                : new List<float>();
            int[] percents = new int[scores.Length];
            for (int i = 0; i < scores.Length; i++)
            {
                percents[i] = Mathf.Min(distinct.IndexOf(scores[i]), 2) * CashBonusStepPercent;
            }
            return percents;
        }

        /// <summary>
        /// The extra money a percent bonus adds on top of an amount; nothing
        /// for a zero or negative percent.
        /// </summary>
        public static int CashBonusAmount(int money, int percent)
        {
            if (percent <= 0) return 0;
            return Mathf.RoundToInt(money * (1f + percent / 100f)) - money;
        }

        /// <summary>The income a level pays: the flat base plus the difficulty ratio bonus.</summary>
        public static int LevelIncome(int money, int percent, int baseIncome)
        {
            return baseIncome + CashBonusAmount(money, percent);
        }

        /// <summary>How many difficulty skulls show on a level reward card: one free plus one per bonus step.</summary>
        public static int DifficultySkulls(int percent)
        {
            return Mathf.Max(0, percent) / CashBonusStepPercent + 1;
        }

        /// <summary>The spooky faction whose skull icon fills the difficulty meter (null if not found).</summary>
        public static Faction SkullFaction()
        {
            if (skullTried) return skullFaction;
            skullTried = true;
            List<Faction> all = ContentDatabase.Instance().LandfallContentDatabase.GetFactions().Where(f => f != null && f.Entity != null && !string.IsNullOrEmpty(f.Entity.Name)).ToList();
            Faction chosen = all.FirstOrDefault(f => f.Entity.Name == SkullFactionName)
                ?? all.FirstOrDefault(f => f.Entity.Name.ToUpperInvariant().Contains("HALLOWEEN"))
                ?? all.FirstOrDefault(f => f.Entity.Name.ToUpperInvariant().Contains("SPOOKY"));
            skullFaction = chosen;
            if (skullFaction == null) Log.Warn("No spooky faction found for the difficulty skulls; level cards show the army value instead.");
            return skullFaction;
        }

        /// <summary>Eligible (not offered yet, not played) levels of one difficulty tier.</summary>
        private static List<LevelDifficultyEntry> EligibleInTier(int tierIndex, RoguelikeSession session, HashSet<DatabaseID> offered)
        {
            List<LevelDifficultyEntry> eligible = new List<LevelDifficultyEntry>();
            foreach (LevelDifficultyEntry entry in difficultyTiers[tierIndex])
            {
                if (offered.Contains(entry.Level.Entity.GUID)) continue;
                if (session != null && session.PlayedLevelIds != null && session.PlayedLevelIds.Contains(IdToString(entry.Level.Entity.GUID))) continue;
                eligible.Add(entry);
            }
            return eligible;
        }

        private static readonly HashSet<string> SpecialFactions = new HashSet<string>
        {
            "FACTION_SECRET",
            "FACTION_LEGACY",
            "FACTION_FANTASYGOOD",
            "FACTION_FANTASYEVIL",
        };

        // Sorting the pool, drawing offers and ranking levels by faction repeat
        // the faction lookup for the same units many times.
        private static readonly Dictionary<DatabaseID, Faction> primaryFactionCache = new Dictionary<DatabaseID, Faction>();

        /// <summary>
        /// The faction a unit is filed under for display: the lowest-indexed
        /// playable faction among its displayed factions. Units without one
        /// fall back to their lowest-index displayed faction.
        /// </summary>
        public static Faction PrimaryFactionForUnit(UnitBlueprint unit)
        {
            if (unit == null || unit.Entity == null) return null;
            if (primaryFactionCache.TryGetValue(unit.Entity.GUID, out Faction cached)) return cached;
            List<Faction> factions = ContentDatabase.Instance().GetFactionsByUnit(unit.Entity.GUID)
                .Where(f => f != null && f.Entity != null && f.m_displayFaction)
                .OrderBy(f => f.index)
                .ToList();
            Faction chosen = factions.FirstOrDefault(IsPlayableFaction) ?? factions.FirstOrDefault();
            primaryFactionCache[unit.Entity.GUID] = chosen;
            return chosen;
        }

        /// <summary>The displayed factions (in faction-index order) of a set of roster units, deduplicated.</summary>
        public static Faction[] FactionsForUnits(IEnumerable<UnitBlueprint> units)
        {
            var content = ContentDatabase.Instance();
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            List<Faction> result = new List<Faction>();
            foreach (UnitBlueprint unit in units)
            {
                if (unit == null || unit.Entity == null) continue;
                foreach (Faction faction in content.GetFactionsByUnit(unit.Entity.GUID))
                {
                    if (faction == null || faction.Entity == null || !faction.m_displayFaction) continue;
                    if (seen.Contains(faction.Entity.GUID)) continue;
                    seen.Add(faction.Entity.GUID);
                    result.Add(faction);
                }
            }
            return result.OrderBy(f => f.index).ToArray();
        }
    }
}
