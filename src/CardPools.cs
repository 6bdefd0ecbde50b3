/*
 * Builds the weighted pool that unit-card draws come from, and turns stored "modID:id" strings
 * back into unit blueprints and campaign levels. BuildUnitPool walks the playable factions through
 * EligibleUnits, sharing one seen set so each unit enters the pool once. Each unit is weighted by
 * its cost, by its primary faction's rarity and by a luck multiplier. If the player's rarities
 * empty the pool, WeightedUnitPool tries again with the default rarities, and DrawUnits then picks
 * from the pool without replacement. Unit lookups try the content database first and fall back to
 * a roster index built on demand; InvalidateCaches clears that index, the remembered misses and
 * the one-time warning flag together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// The weighted unit pool that card draws come from, and the lookups that turn stored ids back into
    /// unit blueprints and campaign levels. Blueprints come from <see cref="DM.ContentDatabase"/>, and
    /// failing that from the factions' rosters.
    /// </summary>
    public static class CardPools
    {
        // Default rarity of a special faction: a quarter of the weight of a regular faction.
        public const float DefaultSpecialRarity = 0.25f;

        // Entity names of the factions kept apart from the regular rosters.
        private static readonly HashSet<string> SpecialFactions = new HashSet<string>
        {
            "FACTION_SECRET", "FACTION_LEGACY", "FACTION_FANTASYGOOD", "FACTION_FANTASYEVIL",
        };

        /// <summary>
        /// Maps each guid to its blueprint across every faction's Units list. It stays null until
        /// the first roster lookup and is discarded by InvalidateCaches. When two factions list the
        /// same guid, the first one seen is kept.
        /// </summary>
        private static Dictionary<DatabaseID, UnitBlueprint> rosterIndex;
        /// <summary>
        /// Guids that a full rebuild of the roster index still couldn't find. They survive later
        /// rebuilds, so a missing guid costs only one rebuild until InvalidateCaches clears it.
        /// </summary>
        private static readonly HashSet<DatabaseID> rosterMisses = new HashSet<DatabaseID>();

        /// <summary>
        /// True for a faction whose entity name marks it as one the game keeps apart from its regular
        /// rosters: the secret, legacy and the two fantasy factions.
        /// </summary>
        public static bool IsSpecialFaction(Faction faction)
        {
            return faction != null
                && faction.Entity != null
                && faction.Entity.Name != null
                && SpecialFactions.Contains(faction.Entity.Name);
        }

        /// <summary>The rarity a player gets for a faction before touching the config screen.</summary>
        public static float DefaultFactionRarity(Faction faction)
        {
            return IsSpecialFaction(faction) ? DefaultSpecialRarity : 1f;
        }

        /// <summary>
        /// A <see cref="DatabaseID"/> as the single string the tuning file, the modifier lists and the
        /// caches key on.
        /// </summary>
        public static string IdToString(DatabaseID id)
        {
            // Mod id first, then the game id, joined by a colon: a mod id of 0 and an id of 123
            // give "0:123", which TryParseId splits back.
            return id.m_modID + ":" + id.m_ID;
        }

        /// <summary>
        /// Parses "modID:id" back into an id. The inverse of <see cref="IdToString"/>.
        /// </summary>
        public static bool TryParseId(string id, out DatabaseID result)
        {
            result = default;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            var parts = id.Split(':');
            // Exactly two integer parts are required, so "0:123" parses while "0:1:2", "123" or
            // "a:123" return false with result left at its default. Signs are allowed, so negative
            // numbers round-trip.
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int modId)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int gameId))
            {
                return false;
            }

            result = new DatabaseID(modId, gameId);
            return true;
        }

        /// <summary>
        /// The blueprint for a recorded unit id, from the content database or, failing that, from the
        /// faction rosters.
        /// </summary>
        public static UnitBlueprint GetUnit(DatabaseID guid)
        {
            return GetUnit(IdToString(guid));
        }

        public static UnitBlueprint GetUnit(string id)
        {
            if (!TryParseId(id, out DatabaseID guid))
            {
                return null;
            }

            // The content database is asked first; the rosters are scanned only when it has no
            // blueprint for the guid.
            var fromDatabase = DM.ContentDatabase.Instance().GetUnitBlueprint(guid);
            if (fromDatabase != null)
            {
                return fromDatabase;
            }

            return GetUnitFromRosters(guid);
        }

        /// <summary>
        /// Looks the unit up in every faction's Units list. The index is rebuilt whenever a unit isn't in
        /// it yet; an id that still isn't found is remembered as a miss.
        /// </summary>
        private static UnitBlueprint GetUnitFromRosters(DatabaseID guid)
        {
            // A hit in the current index returns at once, without consulting the miss set.
            if (rosterIndex != null && rosterIndex.TryGetValue(guid, out UnitBlueprint cached))
            {
                return cached;
            }

            if (rosterMisses.Contains(guid))
            {
                return null;
            }

            // The id is neither indexed nor a known miss, so the whole index is rebuilt from
            // scratch, which picks up any unit that reached a roster after the last build.
            rosterIndex = new Dictionary<DatabaseID, UnitBlueprint>();
            foreach (var faction in DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions())
            {
                if (faction == null || faction.Units == null)
                {
                    continue;
                }

                foreach (var unit in faction.Units)
                {
                    if (unit != null
                        && unit.Entity != null
                        && !rosterIndex.ContainsKey(unit.Entity.GUID))
                    {
                        rosterIndex[unit.Entity.GUID] = unit;
                    }
                }
            }

            if (rosterIndex.TryGetValue(guid, out var unitData))
            {
                return unitData;
            }

            // Recorded as a miss so the next lookup of this guid returns null without another
            // rebuild.
            rosterMisses.Add(guid);
            return null;
        }

        /// <summary>Empties every roster cache and re-arms the rarity fallback warning.</summary>
        public static void InvalidateCaches()
        {
            rosterIndex = null;
            rosterMisses.Clear();
            // Re-arming the flag lets WeightedUnitPool log its fallback warning again after the
            // caches are cleared.
            rarityFallbackWarned = false;
        }

        public static TABSCampaignLevelAsset GetLevel(string id)
        {
            if (!TryParseId(id, out DatabaseID guid))
            {
                return null;
            }

            // Uses the same "modID:id" form as units; an unparsable id returns null without
            // querying the database.
            return DM.ContentDatabase.Instance().LandfallContentDatabase.GetCampaignLevel(guid);
        }

        /// <summary>
        /// Yields each unit of <paramref name="faction"/> that belongs in its pools, recording it in
        /// <paramref name="seen"/> so the first faction to claim a unit is its only faction.
        /// A faction with no roster yields nothing.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<UnitBlueprint> EligibleUnits(Faction faction, ISaveLoaderService save, System.Collections.Generic.HashSet<DatabaseID> seen)
        {
            // Being an iterator, none of this runs, and seen isn't touched, until the caller
            // enumerates the result.
            if (faction == null || faction.Units == null)
            {
                yield break;
            }

            foreach (var unit in faction.Units)
            {
                if (unit == null || unit.Entity == null || seen.Contains(unit.Entity.GUID))
                {
                    continue;
                }

                // The guid is claimed before the cost and secret checks, so a free or still-locked
                // unit is also withheld from every later faction that shares this seen set.
                seen.Add(unit.Entity.GUID);

                // A unit that costs nothing has no part in a run.
                if (unit.GetUnitCost(true) == 0u)
                {
                    continue;
                }

                // A secret unit counts only once the player has unlocked it.
                if (unit.IsSecret && save != null && !save.HasUnlockedSecret(unit.Entity.UnlockKey))
                {
                    continue;
                }

                yield return unit;
            }
        }

        /// <summary>
        /// Every unit the draws offer, and the weight each draws it by. Cheaper units weigh more, and
        /// each weight is scaled by the rarity of the unit's faction; a unit whose weight comes out zero
        /// or negative isn't in the pool. When the player's rarities would empty the pool, the default
        /// rarities are used instead; when those empty it too, the empty pool is returned.
        /// </summary>
        public static List<KeyValuePair<UnitBlueprint, float>> WeightedUnitPool()
        {
            // Both builds read the same tuning snapshot of the current run state.
            var tuning = RunTuning.Of(RoguelikeState.Current);
            var pool = BuildUnitPool(tuning, applyRarity: true);
            if (pool.Count > 0)
            {
                return pool;
            }

            // The retry ignores the player's rarities but keeps the cost weighting and the luck
            // multiplier. It is empty when there are no eligible units or when every
            // default-rarity weight times its luck multiplier is zero or negative.
            var fallback = BuildUnitPool(tuning, applyRarity: false);
            if (fallback.Count == 0)
            {
                // Either list is empty here; callers such as DrawUnits then draw nothing.
                return pool;
            }

            if (!rarityFallbackWarned)
            {
                rarityFallbackWarned = true;
                Log.Warn("Faction rarities exclude every unit; drawing with the default rarities instead.");
            }

            return fallback;
        }

        private static List<KeyValuePair<UnitBlueprint, float>> BuildUnitPool(RunTuning tuning, bool applyRarity)
        {
            // One seen set spans all factions, so a unit in several rosters is weighed once, under
            // the first playable faction that lists it.
            var save = ServiceLocator.GetService<ISaveLoaderService>();
            var seen = new HashSet<DatabaseID>();
            var pool = new List<KeyValuePair<UnitBlueprint, float>>();

            foreach (var faction in FactionLookup.PlayableFactions())
            {
                foreach (var unit in EligibleUnits(faction, save, seen))
                {
                    // Costs below 50 count as 50, which caps the weight. Cost 100 gives
                    // (1000/100)^0.75 ≈ 5.62, cost 20 is treated as 50 and gives 20^0.75 ≈ 9.46,
                    // and cost 1000 gives 1. Cheaper units therefore weigh more, but less than in
                    // proportion to their cost.
                    var weight = (float)(System.Math.Pow(UnitWeightScale / System.Math.Max(UnitWeightMinCost, unit.GetUnitCost(true)), UnitWeightExponent));

                    // A unit's card takes the rarity of its owning faction. Zero or negative removes the
                    // faction from drawing entirely.
                    var owner = FactionLookup.PrimaryFactionForUnit(unit);
                    // The rarity comes from PrimaryFactionForUnit, not from the faction whose
                    // roster is being walked, so a unit shared between rosters takes its primary
                    // faction's rarity.
                    var id = FactionLookup.IdOf(owner);
                    weight *= applyRarity
                        ? tuning.FactionRarityOf(id, DefaultFactionRarity(owner))
                        : DefaultFactionRarity(owner);

                    // The luck multiplier applies on both passes, after rarity, and is keyed by
                    // the same owning faction.
                    weight *= FactionBonusRules.LuckWeightMultiplier(RoguelikeState.Current, id);

                    if (weight > 0f)
                    {
                        pool.Add(new KeyValuePair<UnitBlueprint, float>(unit, weight));
                    }
                }
            }

            return pool;
        }

        // Set once by WeightedUnitPool when the player's rarities would empty the pool, so the warning
        // is logged a single time.
        private static bool rarityFallbackWarned;

        /// <summary>
        /// Draws <paramref name="count"/> distinct unit blueprints from the weighted pool, without
        /// replacement. Fewer are returned when <paramref name="exclude"/> (and prior pulls) leave
        /// the pool exhausted.
        /// </summary>
        public static List<UnitBlueprint> DrawUnits(System.Random rand, int count, ICollection<string> exclude = null)
        {
            // The pool is rebuilt on every call, so rarity or luck changes show up at the next
            // draw.
            var pool = WeightedUnitPool();
            if (exclude != null && exclude.Count > 0)
            {
                // Exclusions are matched on the IdToString form of the guid, so exclude must hold
                // "modID:id" strings.
                pool.RemoveAll(p => exclude.Contains(IdToString(p.Key.Entity.GUID)));
            }

            var drawn = new List<UnitBlueprint>();
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                // The total is recomputed for each pick because the previous pick was removed.
                float total = pool.Sum(p => p.Value);
                double roll = rand.NextDouble() * total;
                // Defaults to the last entry, so a roll that floating-point rounding leaves above
                // the final running sum still picks something.
                int chosen = pool.Count - 1;
                double acc = 0;
                for (int j = 0; j < pool.Count; j++)
                {
                    acc += pool[j].Value;
                    // Cumulative pick: with weights 2, 1 and 1 the total is 4, and a roll of 2.5
                    // passes the first running sum of 2 and stops at 3, choosing index 1. A roll
                    // of 0 always takes index 0.
                    if (roll <= acc)
                    {
                        chosen = j;
                        break;
                    }
                }

                drawn.Add(pool[chosen].Key);
                // Removing the pick is what makes the draw without replacement; a count larger
                // than the pool stops once the pool is empty.
                pool.RemoveAt(chosen);
            }

            return drawn;
        }

        // Unit weight is (scale / max(minCost, cost)) ^ exponent.
        private const double UnitWeightScale = 1000.0;
        private const uint UnitWeightMinCost = 50;
        private const double UnitWeightExponent = 0.75;
    }
}
