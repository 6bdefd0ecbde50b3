/*
 * Adds units, faction bonus picks, unit bonuses and items to a session, applies one-off effects at
 * grant time, and queues bonus selection events when counts cross milestones. GrantStartingDeck
 * runs units, then bonuses, then items. This lets one-off starting bonuses such as Refresh and
 * Mitosis, and a starting butcher's knife, act on the starting squad. Each grant updates the
 * session's counts first and then compares the before and after values against milestones. Crossed
 * milestones that are not yet claimed are added to the session's claimed lists and become
 * SelectFactionBonusEvent or SelectUnitBonusEvent entries, inserted just after the current event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    // Everything that gives the player something: units, faction bonus cards, unit bonuses,
    // items, the starting deck, and the milestone queueing that grants trigger.
    public static class RunGrants
    {
        // The butcher's knife seeds its roll with these. The per-copy stride keeps
        // bundled copies from rolling identically.
        private const int ButcherSeedStride = 31;
        private const int ButcherSeedOffset = 7;
        /// <summary>
        /// Separates the seeds of copies granted together: copy 1 shifts the seed by 7919 from copy
        /// 0.
        /// </summary>
        private const int ButcherCopyStride = 7919;

        internal static void GrantStartingDeck(RoguelikeSession s)
        {
            GrantStartingUnits(s);
            GrantStartingBonuses(s);
            GrantStartingItems(s);
        }

        // Every unit grant path shares this.
        internal static void GrantUnit(RoguelikeSession s, string id, bool recordInCollection = true,
            bool earnMilestones = true)
        {
            if (s == null || string.IsNullOrEmpty(id))
            {
                return;
            }
            // The count rises before any milestone check. before keeps the previous value, which
            // is 0 for an id not yet owned.
            s.UnitCounts.TryGetValue(id, out var before);
            s.UnitCounts[id] = before + 1;
            // The blueprint can be null for an id the pools lack. The faction check then does
            // nothing, but the count still rises.
            var bp = CardPools.GetUnit(id);
            if (recordInCollection)
            {
                CollectionStore.RecordUnit(id);
            }
            Log.Debug("Unit granted: " + id + " (now x" + s.UnitCounts[id] + ")");
            // Starting grants stop here, so the starting squad never queues bonus selections.
            if (!earnMilestones)
            {
                return;
            }
            // before > 0 tells the faction check whether this id was already owned, since only new
            // ids raise the unique count. Example: a third copy passes 2 and 3 to the unit check.
            QueueFactionBonusIfEarned(s, bp, before > 0);
            QueueUnitBonusIfEarned(s, id, before, before + 1);
        }

        // The config's starting squad. Ids the game does not have are skipped with a warning.
        private static void GrantStartingUnits(RoguelikeSession s)
        {
            var granted = 0;
            // Silent: a new run's squad is the player's configured choice, not a
            // reward moment — the start log below names the count once.
            foreach (var pair in ConfigStore.StartingUnits)
            {
                // Each id is checked once, before any of its copies is granted.
                if (CardPools.GetUnit(pair.Key) == null)
                {
                    Log.Warn("Config names a starting unit '" + pair.Key + "' the game does not have; skipped.");
                    continue;
                }
                for (var i = 0; i < pair.Value; i++)
                {
                    // Each copy goes through GrantUnit, so UnitCounts rises one step at a time.
                    GrantUnit(s, pair.Key, recordInCollection: false, earnMilestones: false);
                }
                granted += pair.Value;
            }
            if (granted > 0)
            {
                Log.Debug("New run starts with " + granted + " configured unit(s).");
            }
        }

        // The config's starting faction bonuses. Malformed keys, unknown factions and
        // unknown bonuses are skipped with a warning. Granted silently: nothing is
        // recorded in the collection and no milestones are earned.
        private static void GrantStartingBonuses(RoguelikeSession s)
        {
            var granted = 0;
            // Ordered by faction id, then by the bonus's position in the catalog.
            foreach (var pair in ConfigStore.StartingBonuses
                .OrderBy(e => BonusKeyFactionId(e.Key), StringComparer.Ordinal)
                .ThenBy(e => BonusKeyCatalogIndex(e.Key)).ToList())
            {
                // The sort above fixes the grant order whatever order the config enumerates in,
                // which matters for one-off bonuses. Each key is then split, and the sort helpers
                // already cope with keys this split rejects.
                if (!ConfigData.SplitBonusKey(pair.Key, out var factionId, out var bonusId))
                {
                    Log.Warn("Config holds a malformed starting bonus key '" + pair.Key + "'; skipped.");
                    continue;
                }
                // The faction and the bonus are both checked before any copy is granted.
                if (FactionLookup.Find(factionId) == null)
                {
                    Log.Warn("Config names a starting bonus for faction '" + factionId + "' the game does not have; skipped.");
                    continue;
                }
                if (FactionBonusCatalog.ById(bonusId) == null)
                {
                    Log.Warn("Config names an unknown starting bonus '" + bonusId + "'; skipped.");
                    continue;
                }
                for (var i = 0; i < pair.Value; i++)
                {
                    // Each copy records a pick with milestone -1, and no milestone is claimed.
                    GrantBonus(s, factionId, bonusId, -1, recordInCollection: false, earnMilestones: false);
                }
                granted += pair.Value;
            }
            if (granted > 0)
            {
                Log.Debug("New run starts with " + granted + " configured faction bonus card(s).");
            }
        }

        internal static void GrantBonus(RoguelikeSession s, string factionId, string bonusId, int milestone, bool recordInCollection = true,
            bool earnMilestones = true)
        {
            // The pick is recorded before the one-off effect runs. ApplyOneOffBonus returns
            // without effect for a bonus that is not one-off or not in the catalog.
            s.FactionBonuses.Add(new FactionBonusPick { FactionId = factionId, BonusId = bonusId, Milestone = milestone });
            ApplyOneOffBonus(s, factionId, FactionBonusCatalog.ById(bonusId), earnMilestones);
            if (recordInCollection)
            {
                CollectionStore.RecordBonus(bonusId);
            }
        }

        // A one-off bonus applies its whole effect at grant time. Refresh gives one free
        // refresh per unit copy of the faction. Mitosis doubles every owned unit of the faction.
        private static void ApplyOneOffBonus(RoguelikeSession s, string factionId, FactionBonusDef def,
            bool earnMilestones)
        {
            // Bonuses that are not one-off return here. They act at spawn time through the
            // FactionBonusRules multipliers.
            if (s == null || def == null || !def.OneOff)
            {
                return;
            }
            switch (def.Kind)
            {
                case FactionBonusKind.Refresh:
                    // Copies are counted at grant time, so units gained later add no refreshes.
                    var refreshes = FactionBonusRules.UnitCopiesInFaction(s, factionId);
                    s.FreeRefreshes += refreshes;
                    Log.Debug("Refresh bonus: +" + refreshes + " free refresh(es), now " + s.FreeRefreshes + ".");
                    break;
                case FactionBonusKind.Mitosis:
                    var newUnits = 0;
                    // The keys are copied to a list because the loop writes to UnitCounts, which
                    // would break a live key enumeration.
                    foreach (var id in s.UnitCounts.Keys.ToList())
                    {
                        // Only owned units of this faction double. Unowned ids stay at zero, so
                        // the faction's unique count is unchanged and only unit milestones can be
                        // crossed.
                        if (s.UnitCounts[id] <= 0 || FactionLookup.FactionIdOfUnit(id) != factionId)
                        {
                            continue;
                        }
                        var owned = s.UnitCounts[id];
                        newUnits += owned;
                        // Doubling saturates at int.MaxValue instead of overflowing.
                        s.UnitCounts[id] = owned >= (1 << 30) ? int.MaxValue : owned * 2;
                        // Example: 3 copies become 6, adding 3 to newUnits and checking unit
                        // milestones between 3 and 6.
                        if (earnMilestones)
                        {
                            QueueUnitBonusIfEarned(s, id, owned, s.UnitCounts[id]);
                        }
                    }
                    Log.Debug("Mitosis bonus: " + newUnits + " member card(s) duplicated.");
                    break;
            }
        }

        // The faction part of a bonus key. A malformed key sorts as a whole.
        private static string BonusKeyFactionId(string key)
        {
            return ConfigData.SplitBonusKey(key, out var factionId, out _) ? factionId : key;
        }

        // The bonus's position in the catalog. Malformed or unknown keys sort last.
        private static int BonusKeyCatalogIndex(string key)
        {
            if (!ConfigData.SplitBonusKey(key, out _, out var bonusId))
            {
                // int.MaxValue sorts malformed keys after every catalog entry.
                return int.MaxValue;
            }
            var all = FactionBonusCatalog.All;
            // A linear scan by id, where the first match gives the position.
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i].Id == bonusId)
                {
                    return i;
                }
            }
            return int.MaxValue;
        }

        // The config's starting items, granted silently.
        private static void GrantStartingItems(RoguelikeSession s)
        {
            var granted = 0;
            foreach (var pair in ConfigStore.StartingItems)
            {
                for (var i = 0; i < pair.Value; i++)
                {
                    // A silent grant: nothing is recorded in the collection and no milestones are
                    // earned, but one-off effects still run inside GrantItem.
                    GrantItem(s, pair.Key, recordInCollection: false, earnMilestones: false);
                }
                granted += pair.Value;
            }
            if (granted > 0)
            {
                Log.Debug("New run starts with " + granted + " configured item(s).");
                Log.Debug("Starting items: " + ItemRules.Summary(s));
            }
        }

        // Mirrors GrantUnit. The purchase already paid its price before granting.
        internal static void GrantItem(RoguelikeSession s, string itemId, bool recordInCollection = true,
            bool earnMilestones = true)
        {
            // Unknown ids are dropped before anything is recorded.
            var def = ItemCatalog.ById(itemId);
            if (s == null || def == null)
            {
                return;
            }
            if (s.Items == null)
            {
                s.Items = new List<string>();
            }
            // Every item is added to Items, whether one-off or not. Items that are not one-off act
            // through the ItemRules multipliers, which RunEffects reads.
            s.Items.Add(itemId);
            // Golden items are never recorded in the collection.
            if (recordInCollection && !def.Golden)
            {
                CollectionStore.RecordItem(itemId);
            }
            // CountOwned already includes the copy just added.
            Log.Debug("Item granted: " + itemId + " (now x" + ItemRules.CountOwned(s, itemId) + ")");
            // The one-off effect runs EffectCopies times for this one grant. With 0, the item is
            // owned but has no one-off effect.
            for (var copy = 0; copy < def.EffectCopies; copy++)
            {
                ApplyOneOffItem(s, def, copy, earnMilestones);
            }
        }

        // A one-off item applies its whole effect at grant time, once per effect copy.
        private static void ApplyOneOffItem(RoguelikeSession s, ItemDef def, int copy, bool earnMilestones)
        {
            if (s == null || def == null || !def.OneOff)
            {
                return;
            }
            switch (def.Kind)
            {
                case ItemKind.FreeRefreshes:
                    // Magnitude is rounded to a whole count: 2.6 gives 3.
                    var refreshes = Mathf.RoundToInt(def.Magnitude);
                    s.FreeRefreshes += refreshes;
                    Log.Debug(def.Name + ": +" + refreshes + " free refresh(es), now " + s.FreeRefreshes + ".");
                    break;
                // Seed example: seed 100, 4 items owned and copy 1 give 100 + 31 × 4 + 7 + 7919 =
                // 8150. The same session state always yields the same rolls.
                case ItemKind.ButcherKnife:
                    // Each owned copy becomes two with chance Magnitude and is removed otherwise.
                    // The seed includes the copy index, so bundled copies roll differently.
                    var buffer = new System.Random(
                        s.Seed
                        + ButcherSeedStride * ItemRules.TotalOwned(s)
                        + ButcherSeedOffset
                        + ButcherCopyStride * copy);
                    var duplicated = 0;
                    var removed = 0;
                    // Pre-trim counts for the milestone sweep.
                    var before = new Dictionary<string, int>(s.UnitCounts);
                    foreach (var id in s.UnitCounts.Keys.ToList())
                    {
                        var owned = s.UnitCounts[id];
                        if (owned <= 0)
                        {
                            continue;
                        }
                        var total = 0;
                        // One roll per copy. Example: with Magnitude 0.5 and 3 copies, two rolls
                        // under 0.5 give 4 copies, duplicated 2 and removed 1.
                        for (var i = 0; i < owned; i++)
                        {
                            if (buffer.NextDouble() < def.Magnitude)
                            {
                                total += 2;
                                duplicated++;
                            }
                            else
                            {
                                removed++;
                            }
                        }
                        // The count is replaced, so an id can fall to zero but stays in the
                        // dictionary.
                        s.UnitCounts[id] = total;
                    }
                    // If everything was removed, the first unit keeps a single copy.
                    if (s.UnitCounts.Values.All(v => v <= 0))
                    {
                        // Takes the first key in dictionary order, which can be an id that was
                        // already at zero before the knife.
                        var first = s.UnitCounts.Keys.FirstOrDefault();
                        if (first != null)
                        {
                            s.UnitCounts[first] = 1;
                        }
                    }
                    if (earnMilestones)
                    {
                        // One sweep after all rolls. Ids that lost copies queue nothing, because
                        // QueueUnitBonusIfEarned requires after to exceed before.
                        foreach (var pair in before)
                        {
                            QueueUnitBonusIfEarned(s, pair.Key, pair.Value, s.UnitCounts[pair.Key]);
                        }
                    }
                    Log.Debug(def.Name + ": " + duplicated + " card(s) duplicated, " + removed + " removed.");
                    break;
            }
        }

        // Just after the current event, past any bonus selections already queued there.
        private static int QueueInsertIndex(RoguelikeSession s)
        {
            // Example: CurrentIndex 4, with bonus selections at 5 and 6 and another event at 7,
            // gives 7, so new selections queue behind the earlier ones.
            var insertAt = s.CurrentIndex + 1;
            while (insertAt < s.Events.Count
                && (s.Events[insertAt] is SelectFactionBonusEvent || s.Events[insertAt] is SelectUnitBonusEvent))
            {
                insertAt++;
            }
            return insertAt;
        }

        // Grants a modifier on one unit type. Unknown modifier ids are dropped at grant time.
        internal static void GrantUnitBonus(RoguelikeSession s, string unitId, string modifierId, int milestone,
            bool recordInCollection = true)
        {
            // Validation happens before the list is created or anything is recorded.
            if (s == null || unitId == null || EnemyModifiers.ById(modifierId) == null)
            {
                return;
            }
            if (s.UnitBonuses == null)
            {
                s.UnitBonuses = new List<UnitBonusPick>();
            }
            s.UnitBonuses.Add(new UnitBonusPick { UnitId = unitId, ModifierId = modifierId, Milestone = milestone });
            if (recordInCollection)
            {
                CollectionStore.RecordModifier(modifierId);
            }
            Log.Debug("Unit bonus granted: " + modifierId + " on " + unitId + ".");
        }

        // Unit milestones crossed between the two counts, minus those already claimed.
        public static List<int> UnclaimedUnitCrossings(RoguelikeSession s, string unitId, int before, int after)
        {
            // Example: crossings [5, 10] with 5 already claimed for the unit return [10].
            var crossed = UnitMilestones.CrossedAll(before, after);
            // With no claimed list for the unit, every crossing counts.
            if (s == null || unitId == null
                || s.ClaimedUnitMilestones == null
                || !s.ClaimedUnitMilestones.TryGetValue(unitId, out var claimed)
                || claimed == null)
            {
                return crossed;
            }
            crossed.RemoveAll(claimed.Contains);
            return crossed;
        }

        private static void QueueUnitBonusIfEarned(RoguelikeSession s, string unitId, int before, int after)
        {
            // Only an increase can earn milestones. An equal or lower count returns at once.
            if (s == null || unitId == null || after <= before)
            {
                return;
            }
            var crossed = UnclaimedUnitCrossings(s, unitId, before, after);
            if (crossed.Count == 0)
            {
                return;
            }
            // Capped by the modifiers the unit can still receive. Example: 3 crossings with 2
            // modifiers left queue 2, and the third crossing stays unclaimed.
            var canQueue = Mathf.Min(crossed.Count, UnitBonusRules.RemainingIds(s, unitId).Count);
            var crossedDetail = " x" + crossed.Count;
            if (canQueue == 0)
            {
                Log.Debug("Unit milestones" + crossedDetail + " for " + unitId + ": every modifier already owned.");
                return;
            }
            if (s.ClaimedUnitMilestones == null)
            {
                s.ClaimedUnitMilestones = new Dictionary<string, List<int>>();
            }
            if (!s.ClaimedUnitMilestones.TryGetValue(unitId, out var claimed))
            {
                s.ClaimedUnitMilestones[unitId] = claimed = new List<int>();
            }
            // The index is taken once, and each selection goes at insertAt + i, so the selections
            // keep the order CrossedAll returned.
            var insertAt = QueueInsertIndex(s);
            for (var i = 0; i < canQueue; i++)
            {
                // Each milestone is marked claimed as its selection is queued, so a later check
                // cannot queue it again.
                claimed.Add(crossed[i]);
                s.InsertEvent(insertAt + i, new SelectUnitBonusEvent
                {
                    UnitId = unitId,
                    Milestone = crossed[i],
                    CardCount = RunTuning.Of(s).BaseOptions,
                });
            }
            Log.Debug("Unit milestones" + crossedDetail + " for " + unitId + " (" + before + " -> " + after
                + "): " + canQueue + " unit bonus select(s) queued.");
        }

        // Faction milestones crossed between the two counts, minus those already claimed.
        public static List<int> UnclaimedCrossings(RoguelikeSession s, string factionId, int before, int after, int total)
        {
            // Unlike unit milestones, faction crossings also depend on the roster's total size.
            var crossed = FactionMilestones.CrossedAll(before, after, total);
            if (s == null || factionId == null
                || s.ClaimedMilestones == null
                || !s.ClaimedMilestones.TryGetValue(factionId, out var claimed)
                || claimed == null)
            {
                return crossed;
            }
            crossed.RemoveAll(claimed.Contains);
            return crossed;
        }

        // Queues faction bonus selections for the milestones that the faction's unique
        // owned count crosses when this unit is granted. A unit already owned adds nothing
        // to the count.
        private static void QueueFactionBonusIfEarned(RoguelikeSession s, UnitBlueprint unit, bool wasOwned)
        {
            if (s == null || unit == null)
            {
                return;
            }
            var faction = FactionLookup.PrimaryFactionForUnit(unit);
            var factionId = FactionLookup.IdOf(faction);
            if (factionId == null)
            {
                return;
            }
            // Read after GrantUnit raised this unit's count, so after already includes the unit
            // being granted.
            FactionUniqueCounts(faction, s.UnitCounts, out var after, out var total);
            // Example: a roster of 10, where this new unit brings unique owned to 4, checks 3 to 4
            // out of 10. A repeat copy checks 4 to 4.
            var before = wasOwned ? after : after - 1;
            var crossed = UnclaimedCrossings(s, factionId, before, after, total);
            if (crossed.Count == 0)
            {
                return;
            }
            var canQueue = Mathf.Min(crossed.Count, FactionBonusRules.RemainingIds(s, factionId).Count);
            var crossedDetail = " x" + crossed.Count;
            if (canQueue == 0)
            {
                Log.Debug("Faction milestones" + crossedDetail + " for " + factionId + ": every bonus already owned.");
                return;
            }
            // Claimed lists are kept per faction and created on the first claim.
            if (s.ClaimedMilestones == null)
            {
                s.ClaimedMilestones = new Dictionary<string, List<int>>();
            }
            if (!s.ClaimedMilestones.TryGetValue(factionId, out var claimed))
            {
                s.ClaimedMilestones[factionId] = claimed = new List<int>();
            }
            // Uses the same insertion point as unit bonus selections, so both kinds line up after
            // the current event.
            var insertAt = QueueInsertIndex(s);
            for (var i = 0; i < canQueue; i++)
            {
                claimed.Add(crossed[i]);
                s.InsertEvent(insertAt + i, new SelectFactionBonusEvent
                {
                    FactionId = factionId,
                    Milestone = crossed[i],
                    CardCount = RunTuning.Of(s).BaseOptions,
                });
            }
            Log.Debug("Faction milestones" + crossedDetail + " for " + factionId + " (" + before + " -> " + after
                + " / " + total + "): " + canQueue + " bonus select(s) queued.");
        }

        // Owned and total unique units in the faction's roster; -1 for both when there
        // is no faction.
        public static void FactionUniqueCounts(Faction faction, Dictionary<string, int> counts, out int owned,
            out int total)
        {
            owned = -1;
            total = -1;
            if (faction == null)
            {
                return;
            }
            var roster = FactionLookup.RosterUnitIds(faction);
            total = roster.Count;
            // An id counts once however many copies are owned, and ids at zero do not count.
            // Example: counts {a: 3, b: 0} over roster [a, b, c] give owned 1 and total 3.
            owned = counts == null ? 0 : roster.Count(unitId => counts.TryGetValue(unitId, out var c) && c > 0);
        }
    }
}
