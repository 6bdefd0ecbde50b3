/*
 * Maps the game's content database onto factions a run can target: it lists the displayed playable
 * factions, resolves a unit to one primary faction, picks the faction that contributes the most
 * unit cost to an army or to a level's blue side, and turns faction id strings back into factions.
 * Four static dictionaries memoise these answers, keyed by database GUID or id string, and live
 * for the whole process. InvalidateCaches must therefore run after the content catalog changes, or
 * stale factions and rosters keep being returned. DominantFaction builds on PrimaryFactionForUnit,
 * and RosterUnitIds and Find rely on CardPools for unit eligibility and id strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Resolves faction catalog entries to gameplay-usable target factions.
    /// </summary>
    public static class FactionLookup
    {
        /// <summary>
        /// Drops the memoised results, including negative ones — call after catalog reloads.
        /// </summary>
        public static void InvalidateCaches()
        {
            // All four caches are cleared together because dominant-faction entries are derived
            // from primary-faction lookups, so clearing only some would mix old and new catalog
            // data.
            factionById.Clear();
            dominantFactionCache.Clear();
            primaryFactionCache.Clear();
            rosterIdsCache.Clear();
        }

        public static bool IsModFaction(Faction faction)
        {
            // A nonzero mod id in the entity GUID marks content loaded from a mod; a null faction
            // or entity counts as not modded.
            return faction != null && faction.Entity != null && faction.Entity.GUID.m_modID != 0;
        }

        private static bool IsPlayableFaction(Faction faction)
        {
            if (faction == null || faction.Entity == null)
            {
                return false;
            }

            // && binds tighter than ||, so this reads as (name present and starting with FACTION_)
            // or mod faction; a mod faction qualifies whatever its name is.
            return faction.Entity.Name != null && faction.Entity.Name.StartsWith("FACTION_") || IsModFaction(faction);
        }

        /// <summary>
        /// All factions that may be picked as a targeted faction: the vanilla playable ones and
        /// those contributed by loaded mods.
        /// </summary>
        public static IEnumerable<Faction> PlayableFactions()
        {
            // Only factions flagged m_displayFaction are listed, so hidden factions never become
            // targets even when their name would qualify. The query is lazy and runs against the
            // database again on each enumeration.
            return ContentDatabase.Instance().LandfallContentDatabase.GetFactions().Where(f => f != null && f.Entity != null && f.m_displayFaction && IsPlayableFaction(f));
        }

        private static readonly Dictionary<DatabaseID, List<string>> rosterIdsCache = new Dictionary<DatabaseID, List<string>>();

        /// <summary>
        /// The units a faction may hire.
        /// </summary>
        public static List<string> RosterUnitIds(Faction faction)
        {
            // A null faction is still passed to CardPools.EligibleUnits, but its result is never
            // cached because there is no GUID to key it by.
            bool cacheable = faction != null && faction.Entity != null;
            if (cacheable && rosterIdsCache.TryGetValue(faction.Entity.GUID, out List<string> cached))
            {
                // The cached list instance itself is returned, so every caller shares it across
                // calls and must not modify it.
                return cached;
            }

            List<string> ids = new List<string>();
            foreach (UnitBlueprint unit in CardPools.EligibleUnits(faction, null, new HashSet<DatabaseID>()))
            {
                ids.Add(CardPools.IdToString(unit.Entity.GUID));
            }

            if (cacheable)
            {
                rosterIdsCache[faction.Entity.GUID] = ids;
            }

            return ids;
        }

        private static readonly Dictionary<DatabaseID, Faction> dominantFactionCache = new Dictionary<DatabaseID, Faction>();

        /// <summary>
        /// The faction whose roster contributes the most army points to a level's layout, or
        /// null when the level has no resolvable army.
        /// </summary>
        public static Faction DominantFaction(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null)
            {
                return null;
            }

            // Null results are stored too, so a level with no resolvable army is not recomputed
            // until InvalidateCaches runs.
            if (dominantFactionCache.TryGetValue(level.Entity.GUID, out Faction cachedFaction))
            {
                return cachedFaction;
            }

            // Only the blue side's units are weighed; a level whose BlueUnits is null caches null.
            Faction dominantFaction = level.BlueUnits == null
                ? null
                : DominantFaction(level.BlueUnits.Where(u => u != null).Select(u => u.m_unitBlueprint));
            dominantFactionCache[level.Entity.GUID] = dominantFaction;
            return dominantFaction;
        }

        /// <summary>
        /// The faction whose roster contributes the most army points to a set of units,
        /// weighting each unit by its unit cost.
        /// </summary>
        public static Faction DominantFaction(IEnumerable<UnitBlueprint> army)
        {
            Dictionary<DatabaseID, long> totals = new Dictionary<DatabaseID, long>();
            Dictionary<DatabaseID, Faction> byGuid = new Dictionary<DatabaseID, Faction>();
            foreach (UnitBlueprint unit in army)
            {
                if (unit == null)
                {
                    continue;
                }

                // Each unit counts toward exactly one faction, its primary one, so a unit shared
                // by several rosters does not inflate all of them; units with no resolvable
                // faction are skipped.
                Faction faction = PrimaryFactionForUnit(unit);
                if (faction == null || faction.Entity == null)
                {
                    continue;
                }

                DatabaseID guid = faction.Entity.GUID;
                byGuid[guid] = faction;
                // A missing key leaves soFar at 0, so the first unit of a faction starts its
                // total.
                totals.TryGetValue(guid, out long soFar);
                // Weighting by GetUnitCost(true) lets one expensive unit outweigh several cheap
                // ones.
                totals[guid] = soFar + unit.GetUnitCost(true);
            }

            // The highest total wins and ties go to the lower faction index: with a cost of 300
            // each for factions of index 2 and 1, index 1 is returned. An empty or fully
            // unresolvable army gives null.
            return byGuid.Values.OrderByDescending(f => totals[f.Entity.GUID]).ThenBy(f => f.index).FirstOrDefault();
        }

        private static readonly Dictionary<DatabaseID, Faction> primaryFactionCache = new Dictionary<DatabaseID, Faction>();

        /// <summary>
        /// The faction most closely associated with a unit, or null when faction data is unavailable.
        /// </summary>
        public static Faction PrimaryFactionForUnit(UnitBlueprint unit)
        {
            if (unit == null || unit.Entity == null)
            {
                return null;
            }

            if (primaryFactionCache.TryGetValue(unit.Entity.GUID, out Faction cached))
            {
                return cached;
            }

            // Factions containing the unit are sorted by index so the choice below stays stable
            // across calls, whatever order the database returns them in.
            List<Faction> roster = ContentDatabase.Instance().GetFactionsByUnit(unit.Entity.GUID)
                .Where(f => f != null && f.Entity != null && f.m_displayFaction)
                .OrderBy(f => f.index)
                .ToList();

            // A playable faction is preferred. A unit found only in non-playable displayed
            // factions falls back to the lowest-index one, and a unit in none yields null, which
            // is cached like any other result.
            Faction primary = roster.FirstOrDefault(IsPlayableFaction);
            if (primary == null)
            {
                primary = roster.FirstOrDefault();
            }

            primaryFactionCache[unit.Entity.GUID] = primary;
            return primary;
        }

        /// <summary>
        /// Distinct factions whose rosters contain any of the given units, in faction index order.
        /// </summary>
        public static Faction[] FactionsForUnits(IEnumerable<UnitBlueprint> units)
        {
            ContentDatabase database = ContentDatabase.Instance();
            HashSet<DatabaseID> seen = new HashSet<DatabaseID>();
            List<Faction> matches = new List<Faction>();
            foreach (UnitBlueprint unit in units)
            {
                if (unit == null || unit.Entity == null)
                {
                    continue;
                }

                foreach (Faction faction in database.GetFactionsByUnit(unit.Entity.GUID))
                {
                    // Unlike PrimaryFactionForUnit, this keeps every displayed faction, playable
                    // or not, and keeps each only once through the set of seen GUIDs. Results are
                    // not cached.
                    if (faction == null || faction.Entity == null || !faction.m_displayFaction || seen.Contains(faction.Entity.GUID))
                    {
                        continue;
                    }

                    seen.Add(faction.Entity.GUID);
                    matches.Add(faction);
                }
            }

            return matches.OrderBy(f => f.index).ToArray();
        }

        private static readonly Dictionary<string, Faction> factionById = new Dictionary<string, Faction>();

        /// <summary>
        /// The faction whose display id matches, or null when unknown.
        /// </summary>
        public static Faction Find(string factionId)
        {
            if (string.IsNullOrEmpty(factionId))
            {
                return null;
            }

            // A cached null does not short-circuit: an unknown id is stored as null but searched
            // again on every call, while a found faction is returned directly.
            if (factionById.TryGetValue(factionId, out Faction cached) && cached != null)
            {
                return cached;
            }

            Faction found = null;
            foreach (Faction faction in PlayableFactions())
            {
                // Matching compares CardPools id strings, so callers must pass ids produced the
                // same way, as IdOf does.
                if (faction.Entity != null && CardPools.IdToString(faction.Entity.GUID) == factionId)
                {
                    found = faction;
                    break;
                }
            }

            factionById[factionId] = found;
            return found;
        }

        public static string IdOf(Faction faction)
        {
            return faction == null || faction.Entity == null ? null : CardPools.IdToString(faction.Entity.GUID);
        }

        /// <summary>
        /// The display id of the faction most closely associated with a unit, for matching against
        /// session faction options.
        /// </summary>
        public static string FactionIdOfUnit(string unitId)
        {
            UnitBlueprint unit = CardPools.GetUnit(unitId);
            // Returns null when the unit id is unknown or when the unit has no primary faction.
            return unit == null ? null : IdOf(PrimaryFactionForUnit(unit));
        }
    }
}
