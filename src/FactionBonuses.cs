/*
 * Defines the bonuses a player can attach to a faction during a run and works out what the picked
 * ones do. FactionBonusCatalog holds the fixed list and turns a faction's roster size into a
 * percent or a gold value. FactionBonusRules reads the session's picks and combines them into
 * multipliers, gold, offers and counts. Roster sizes are looked up once per faction id and cached
 * until InvalidateCaches clears them, so every size-based rule sees the cached count.
 */
using Landfall.TABS;
using System.Globalization;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Scaling selects the formula in FactionBonusCatalog.Percent: Positive grows with roster size,
    /// Negative compounds a shrinking share, and None yields no percent. Where DescriptionFormat
    /// has a {0}, it receives that percent or the gold-per-kill value.
    /// </summary>
    public class FactionBonusDef
    {
        public FactionBonusKind Kind;
        public string Id;
        public string Title;
        public string DescriptionFormat;
        public BonusScaling Scaling;
        public bool OneOff;
    }

    /// <summary>
    /// One bonus held by the session. BonusId matches it to its definition and FactionId matches it
    /// to units.
    /// </summary>
    public class FactionBonusPick
    {
        public string FactionId;
        public string BonusId;
        public int Milestone;
    }

    public static class FactionBonusCatalog
    {
        /// <summary>
        /// Tuning for Percent and for the gold bonuses. Percents are whole numbers rounded to steps
        /// of 5.
        /// </summary>
        public const int PositivePercentPerUnit = 3;
        public const int NegativePercentPerUnit = 2;
        public const int PercentRounding = 5;
        public const int MinPositivePercent = 5;
        public const int MinNegativePercent = 4;
        public const int MaxNegativePercent = 95;
        public const int GoldPerOwnedUnit = 10;
        public const int CrowdPercentPerMember = 1;
        public const float MidasGoldPerKillPerRosterUnit = 0.33f;

        /// <summary>
        /// ById and ByKind return the first match in this order, and DrawOffers follows this order
        /// when it has no random source.
        /// </summary>
        static readonly FactionBonusDef[] all = new[]
        {
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Damage,
                Id = "damage",
                Title = "DAMAGE",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction deal +{0}% damage",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Health,
                Id = "health",
                Title = "HEALTH",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction have +{0}% health",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Speed,
                Id = "speed",
                Title = "SPEED",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction move +{0}% faster",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Cost,
                Id = "cost",
                Title = "COST",
                Scaling = BonusScaling.Negative,
                DescriptionFormat = "Units of this faction cost {0}% less to place",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Haste,
                Id = "haste",
                Title = "HASTE",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction attack +{0}% faster",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Gold,
                Id = "gold",
                Title = "GOLD",
                Scaling = BonusScaling.None,

                DescriptionFormat = "+" + GoldPerOwnedUnit + " battle gold per unit of this faction in your deck",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.HomeField,
                Id = "homefield",
                Title = "HOME FIELD",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction get +{0}% stats on this faction's levels",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Crowd,
                Id = "crowd",
                Title = "CROWD",
                Scaling = BonusScaling.None,

                DescriptionFormat = "Units of this faction get +" + CrowdPercentPerMember + "% stats per living member",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Range,
                Id = "range",
                Title = "RANGE",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Ranged units of this faction get +{0}% range",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Refresh,
                Id = "refresh",
                Title = "REFRESH",
                Scaling = BonusScaling.None,
                OneOff = true,
                DescriptionFormat = "Gain 1 free refresh per unit of this faction in your deck",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Mitosis,
                Id = "mitosis",
                Title = "MITOSIS",
                Scaling = BonusScaling.None,
                OneOff = true,
                DescriptionFormat = "Duplicate every card of this faction in your deck",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Luck,
                Id = "luck",
                Title = "LUCK",
                Scaling = BonusScaling.Positive,
                DescriptionFormat = "Units of this faction are +{0}% more likely to be offered",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Superiority,
                Id = "superiority",
                Title = "SUPERIORITY",
                Scaling = BonusScaling.Negative,
                DescriptionFormat = "Enemy units of this faction get -{0}% stats",
            },
            new FactionBonusDef
            {
                Kind = FactionBonusKind.Midas,
                Id = "midas",
                Title = "MIDAS",
                Scaling = BonusScaling.None,

                DescriptionFormat = "Units of this faction earn +{0} gold per kill",
            },
        };

        public static IList<FactionBonusDef> All { get { return all; } }

        public static FactionBonusDef ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < all.Length; i++)
                if (all[i].Id == id) return all[i];
            return null;
        }

        public static FactionBonusDef ByKind(FactionBonusKind kind)
        {
            for (int i = 0; i < all.Length; i++)
                if (all[i].Kind == kind) return all[i];
            return null;
        }

        /// <summary>
        /// Roster size drives the value, and a negative size counts as zero.
        /// </summary>
        public static int Percent(FactionBonusDef def, int rosterCount)
        {
            if (def == null) return 0;
            int units = Math.Max(0, rosterCount);
            switch (def.Scaling)
            {
                // Gives 3% per roster unit, rounded to the nearest 5 and at least 5. For example,
                // 7 units give 21, which rounds to 20; 0 or 1 units give 5.
                case BonusScaling.Positive:
                {

                    int raw = PositivePercentPerUnit * units;
                    return Math.Max(MinPositivePercent, RoundTo(raw, PercentRounding));
                }
                // Each unit removes 2% of what remains. 10 units keep 0.98^10 ≈ 0.817, a cut of
                // 18.3 that rounds to 20. The result is held within 4 to 95, so a single unit,
                // whose 2 rounds to 0, gives 4.
                case BonusScaling.Negative:
                {

                    double retained = Math.Pow(1.0 - NegativePercentPerUnit / 100.0, units);
                    int raw = RoundTo((1.0 - retained) * 100.0, PercentRounding);
                    return Math.Min(MaxNegativePercent, Math.Max(MinNegativePercent, raw));
                }
                // None-scaling bonuses have no percent.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Halves round away from zero: 12.5 is 2.5 steps of 5, which rounds to 3, giving 15.
        /// </summary>
        static int RoundTo(double value, int step)
        {
            return (int)Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>
        /// Midas fills {0} with gold per kill; other kinds get their percent. Formats without a {0}
        /// leave the argument unused.
        /// </summary>
        public static string Describe(FactionBonusDef def, int rosterCount)
        {
            if (def == null) return "";
            if (def.Kind == FactionBonusKind.Midas)
                return string.Format(def.DescriptionFormat, MidasGoldPerKill(rosterCount));
            return string.Format(def.DescriptionFormat, Percent(def, rosterCount));
        }

        /// <summary>
        /// Gives 0.33 gold per roster unit, rounded half away from zero. For example, 8 units give
        /// 2.64, so 3, while 1 unit gives 0.
        /// </summary>
        public static int MidasGoldPerKill(int rosterCount)
        {
            return (int)Math.Round(MidasGoldPerKillPerRosterUnit * Math.Max(0, rosterCount), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Wording that does not depend on roster size: percent kinds show "X", and Midas shows the
        /// per-unit rate written with a dot in every culture.
        /// </summary>
        public static string DescribeGeneric(FactionBonusDef def)
        {
            if (def == null) return "";
            if (def.Kind == FactionBonusKind.Midas)
                return string.Format(def.DescriptionFormat,
                    MidasGoldPerKillPerRosterUnit.ToString("0.##", CultureInfo.InvariantCulture) + " x faction size");
            return string.Format(def.DescriptionFormat, "X");
        }
    }

    public static class FactionBonusRules
    {
        /// <summary>
        /// A null or empty factionId matches picks of every faction. Picks that are null or lack a
        /// BonusId are always skipped.
        /// </summary>
        public static List<FactionBonusPick> PicksFor(RoguelikeSession session, string factionId)
        {
            var picks = new List<FactionBonusPick>();
            if (session == null || session.FactionBonuses == null) return picks;
            foreach (var pick in session.FactionBonuses)
            {
                if (pick == null || string.IsNullOrEmpty(pick.BonusId)) continue;
                if (!string.IsNullOrEmpty(factionId) && pick.FactionId != factionId) continue;
                picks.Add(pick);
            }
            return picks;
        }

        /// <summary>
        /// Filters like PicksFor, then counts the picks whose BonusId resolves to a definition of
        /// this kind. Picks with unknown ids count for nothing.
        /// </summary>
        public static int CountOwned(RoguelikeSession session, string factionId, FactionBonusKind kind)
        {
            int count = 0;
            if (session == null || session.FactionBonuses == null) return 0;
            foreach (var pick in session.FactionBonuses)
            {
                if (pick == null || string.IsNullOrEmpty(pick.BonusId)) continue;
                if (!string.IsNullOrEmpty(factionId) && pick.FactionId != factionId) continue;
                var def = FactionBonusCatalog.ById(pick.BonusId);
                if (def != null && def.Kind == kind) count++;
            }
            return count;
        }

        public static bool Owns(RoguelikeSession session, string factionId, FactionBonusKind kind)
        {
            return CountOwned(session, factionId, kind) > 0;
        }

        public static bool OwnsAny(RoguelikeSession session, FactionBonusKind kind)
        {
            return CountOwned(session, null, kind) > 0;
        }

        /// <summary>
        /// Clears every cached roster size, so the next RosterCount asks FactionLookup again.
        /// </summary>
        public static void InvalidateCaches()
        {
            rosterCountCache.Clear();
        }

        static readonly Dictionary<string, int> rosterCountCache = new Dictionary<string, int>();

        /// <summary>
        /// An empty id returns 0 without caching. A faction that cannot be found is cached as 0 and
        /// keeps reading 0 until InvalidateCaches.
        /// </summary>
        public static int RosterCount(string factionId)
        {
            if (string.IsNullOrEmpty(factionId)) return 0;
            int cached;
            if (rosterCountCache.TryGetValue(factionId, out cached)) return cached;
            var faction = FactionLookup.Find(factionId);
            int count = faction != null ? FactionLookup.RosterUnitIds(faction).Count : 0;
            rosterCountCache[factionId] = count;
            return count;
        }

        public static int Percent(string factionId, FactionBonusKind kind)
        {
            return FactionBonusCatalog.Percent(FactionBonusCatalog.ByKind(kind), RosterCount(factionId));
        }

        /// <summary>
        /// Each owned copy compounds the same factor. A Positive 20% held twice gives 1.2 × 1.2 =
        /// 1.44, and a Negative 20% held twice gives 0.8 × 0.8 = 0.64. Holding no copies, or a
        /// None-scaling kind, gives 1.
        /// </summary>
        public static float Multiplier(RoguelikeSession session, string factionId, FactionBonusKind kind)
        {
            int owned = CountOwned(session, factionId, kind);
            if (owned <= 0) return 1f;
            var def = FactionBonusCatalog.ByKind(kind);
            if (def == null || def.Scaling == BonusScaling.None) return 1f;
            float percent = FactionBonusCatalog.Percent(def, RosterCount(factionId)) / 100f;
            float factor = def.Scaling == BonusScaling.Positive ? (1f + percent) : (1f - percent);
            float result = 1f;
            for (int i = 0; i < owned; i++) result *= factor;
            return result;
        }

        public static float HomeFieldMultiplier(RoguelikeSession session, string factionId)
        {
            // Applies only on a level whose faction matches; on any other level the home field
            // bonus is neutral.
            if (string.IsNullOrEmpty(factionId) || RoguelikeState.CurrentLevelFactionId != factionId) return 1f;
            return Multiplier(session, factionId, FactionBonusKind.HomeField);
        }

        public static float SuperiorityMultiplier(RoguelikeSession session, string factionId)
        {
            return Multiplier(session, factionId, FactionBonusKind.Superiority);
        }

        public static float LuckWeightMultiplier(RoguelikeSession session, string factionId)
        {
            return Multiplier(session, factionId, FactionBonusKind.Luck);
        }

        /// <summary>
        /// Each Midas copy adds the full per-kill amount, so two copies on an 8-unit roster give 2
        /// × 3 = 6.
        /// </summary>
        public static int MidasGoldPerKill(RoguelikeSession session, string factionId)
        {
            int owned = CountOwned(session, factionId, FactionBonusKind.Midas);
            if (owned <= 0) return 0;
            return owned * FactionBonusCatalog.MidasGoldPerKill(RosterCount(factionId));
        }

        /// <summary>
        /// One owned copy gives the same result as several. Each living member adds 1%, so 12
        /// members give 1.12, and a negative count gives 1.
        /// </summary>
        public static float CrowdMultiplier(RoguelikeSession session, string factionId, int livingMembers)
        {
            if (!Owns(session, factionId, FactionBonusKind.Crowd)) return 1f;
            return 1f + Math.Max(0, livingMembers) / 100f;
        }

        /// <summary>
        /// Returns every catalog id this faction does not already hold, in catalog order. With an
        /// empty factionId, ids held by any faction count as taken.
        /// </summary>
        public static List<string> RemainingIds(RoguelikeSession session, string factionId)
        {
            var held = new HashSet<string>(PicksFor(session, factionId).Select(p => p.BonusId));
            var remaining = new List<string>();
            foreach (var def in FactionBonusCatalog.All)
                if (!held.Contains(def.Id)) remaining.Add(def.Id);
            return remaining;
        }

        /// <summary>
        /// Draws without replacement, so no id repeats, and fewer than count come back when the
        /// pool runs out. Excluded ids leave the pool before drawing. Without a random source it
        /// always takes index 0, which yields the first ids in catalog order.
        /// </summary>
        public static List<string> DrawOffers(System.Random rand, RoguelikeSession session, string factionId, int count,
            ICollection<string> exclude = null)
        {
            var pool = RemainingIds(session, factionId);
            if (exclude != null && exclude.Count > 0) pool.RemoveAll(exclude.Contains);
            var drawn = new List<string>();
            while (drawn.Count < count && pool.Count > 0)
            {
                int index = rand != null ? rand.Next(pool.Count) : 0;
                drawn.Add(pool[index]);
                pool.RemoveAt(index);
            }
            return drawn;
        }

        /// <summary>
        /// Includes every faction that holds at least one pick, whatever the pick's bonus id.
        /// </summary>
        public static HashSet<string> FactionIdsWithBonuses(RoguelikeSession session)
        {
            var ids = new HashSet<string>();
            if (session == null || session.FactionBonuses == null) return ids;
            foreach (var pick in session.FactionBonuses)
                if (pick != null && !string.IsNullOrEmpty(pick.FactionId)) ids.Add(pick.FactionId);
            return ids;
        }

        /// <summary>
        /// Sums the copies of every deck unit whose faction matches, ignoring zero or negative
        /// counts.
        /// </summary>
        public static int UnitCopiesInFaction(RoguelikeSession session, string factionId)
        {
            if (session == null || session.UnitCounts == null || string.IsNullOrEmpty(factionId)) return 0;
            int copies = 0;
            foreach (var kvp in session.UnitCounts)
            {
                if (kvp.Value <= 0) continue;
                string unitFactionId = FactionLookup.FactionIdOfUnit(kvp.Key);
                if (unitFactionId != factionId) continue;
                copies += kvp.Value;
            }
            return copies;
        }

        /// <summary>
        /// Every Gold pick adds 10 for each copy of its faction's units in the deck. Two Gold picks
        /// on a faction with 6 copies therefore give 120. Picks with unknown bonus ids are skipped.
        /// </summary>
        public static int GoldBudgetBonus(RoguelikeSession session)
        {
            if (session == null || session.FactionBonuses == null) return 0;
            int bonus = 0;
            foreach (var pick in session.FactionBonuses)
            {
                if (pick == null) continue;
                var def = FactionBonusCatalog.ById(pick.BonusId);
                if (def == null || def.Kind != FactionBonusKind.Gold) continue;
                bonus += FactionBonusCatalog.GoldPerOwnedUnit * UnitCopiesInFaction(session, pick.FactionId);
            }
            return bonus;
        }
    }
}
