/*
 * Defines every row of the mode's settings menu, plus the tabs and headings that group them, and
 * answers lookups over those rows. Fixed rows are static entries, each pairing an id, tab,
 * heading, default and range with Get/Set delegates over a ConfigData. Per-item rows are generated
 * from ItemCatalog during type initialization, and BuildAll gathers both kinds into All. Unit,
 * faction-rarity and starting-bonus rows are not in All: they are built on demand from ids, cached
 * in private dictionaries, and merged into listings from the keys a ConfigData stores. The
 * modified checks walk such a listing and ask each row whether it holds its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// The configuration menu's table of contents. Each tab's rows come from a section id here. Tabs appear in the
    /// order of this list.
    /// </summary>
    public static class ConfigCatalog
    {
        /// <summary>
        /// These are the tab ids. Entries store one of them in Category, and CategoryById,
        /// InCategory, ItemIdOf and UnitIdOf compare against them by ordinal string equality.
        /// </summary>
        public const string General = "general";
        public const string StartingItems = "starting_items";
        public const string StartingUnits = "starting_units";
        public const string StartingBonuses = "starting_bonuses";
        public const string DevGeneral = "dev_general";
        public const string EventOrder = "event_order";
        public const string ShaderPreview = "shader_preview";
        /// <summary>
        /// This is the ceiling for every starting-item and starting-unit row, so each accepts 0 to
        /// 99 copies. Starting-bonus rows use the smaller cap below.
        /// </summary>
        public const int MaxStartingCopies = 99;
        public const int MaxStartingBonusCopies = 9;

        /// <summary>Rows under the Appearance tab.</summary>
        public const string Appearance = "appearance";
        /// <summary>Rows under the Economy heading on the General tab.</summary>
        public const string Economy = "economy";
        /// <summary>Rows under the Card Choices heading on the General tab.</summary>
        public const string CardChoices = "card_choices";
        /// <summary>Rows under the Shop heading on the General tab.</summary>
        public const string ShopSection = "shop";
        /// <summary>Rows under the Time Bonus heading on the General tab.</summary>
        public const string TimeBonus = "time_bonus";
        /// <summary>The prefix of each starting-item entry's Id.</summary>
        public const string ItemEntryPrefix = "item_";
        /// <summary>
        /// This prefix itself begins with ItemEntryPrefix, so an id like item_rarity_abc also
        /// starts with item_. ItemIdOf separates the two by Category and RarityItemIdOf by Section,
        /// not by prefix alone.
        /// </summary>
        public const string ItemRarityEntryPrefix = "item_rarity_";
        /// <summary>
        /// Unit, faction-rarity and bonus rows are built lazily from ids rather than held in All.
        /// ById recognises their ids by prefix, checking bonus, then faction rarity, then unit, so
        /// these strings must not be prefixes of one another.
        /// </summary>
        public const string UnitEntryPrefix = "unit_";
        public const string FactionRarityEntryPrefix = "faction_rarity_";
        public const string BonusEntryPrefix = "bonus_";
        /// <summary>
        /// This heading id is shared by the enemy health, damage, modifier chance and golden reward
        /// rows.
        /// </summary>
        public const string EnemyModifierSection = "enemy_modifiers";
        //the General tab's two case-by-case tables, each grouped under one heading
        public const string FactionRarity = "faction_rarity";
        /// <summary>
        /// The rows under this heading are the item rarity entries in All. The faction heading is
        /// different: InSection assembles its rows at call time.
        /// </summary>
        public const string ItemRarity = "item_rarity";
        /// <summary>
        /// This is the upper bound for every rarity row. LevelRewardValue, ShopUnitCost and
        /// CardSellValue also reuse it as a plain 100 ceiling.
        /// </summary>
        public const float MaxRarity = 100f;
        /// <summary>The ceiling on card-choice base and max options.</summary>
        public const int MaxOptionCap = 12;
        /// <summary>
        /// One million is the shared ceiling for the gold-valued integer rows and the integer cost
        /// rows.
        /// </summary>
        public const int MaxGold = 1000000;

        /// <summary>Whether a tab id belongs to the dev-only tabs.</summary>
        public static bool IsDevCategory(string id)
        {
            // This is a linear scan by ordinal id. With DevCategories empty, it returns false for
            // every id, null included.
            foreach (var c in DevCategories)
            {
                if (c.Id == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds per-item integer rows from TABS' own item list, so every item offers control over the number
        /// of this item you start each run with, with a real item name.
        /// </summary>
        private static IntConfigEntry[] BuildStartingItemEntries()
        {
            // Rows follow ItemCatalog.All's order, and BuildAll and InCategory keep that order, so
            // the Starting Items tab lists items in catalog order.
            var defs = ItemCatalog.All;
            var entries = new IntConfigEntry[defs.Count];
            for (var i = 0; i < defs.Count; i++)
            {
                var itemId = defs[i].Id; //capture per iteration, not the mutable loop variable
                // The Id is item_ plus the catalog id: an item with id abc gets item_abc, which
                // ItemIdOf strips back to abc.
                entries[i] = new IntConfigEntry
                {
                    Id = ItemEntryPrefix + itemId,
                    Category = StartingItems,
                    Name = defs[i].Name,
                    Default = 0,
                    Min = 0,
                    Max = MaxStartingCopies,
                    Get = d => d.StartingItemCount(itemId),
                    Set = (d, v) => d.SetStartingItemCount(itemId, v),
                };
            }
            return entries;
        }

        /// <summary>One rarity row for each item, reading and writing its corresponding <see cref="ConfigData.ItemRarity"/> value.</summary>
        private static FloatConfigEntry[] BuildItemRarityEntries()
        {
            var defs = ItemCatalog.All;
            var entries = new FloatConfigEntry[defs.Count];
            for (var i = 0; i < defs.Count; i++)
            {
                var itemId = defs[i].Id; //capture per iteration, not the mutable loop variable
                // The declaration is kept apart from the initializer so the Set lambda can capture
                // entry. C# rejects reading a local inside its own initializer, and by the time
                // Set runs, the variable holds the finished row.
                FloatConfigEntry entry = null;
                // Set passes SetItemRarity a third argument: whether the new value equals this
                // row's default of 1, judged by the entry's own Matches test.
                entry = new FloatConfigEntry
                {
                    Id = ItemRarityEntryPrefix + itemId,
                    Category = General,
                    Section = ItemRarity,
                    Name = defs[i].Name,
                    Default = 1f,
                    Min = 0f,
                    Max = MaxRarity,
                    Get = d => d.ItemRarityOf(itemId),
                    Set = (d, v) => d.SetItemRarity(itemId, v, entry.Matches(v, entry.Default)),
                };
                entries[i] = entry;
            }
            return entries;
        }

        /// <summary>
        /// Gathers the fixed rows and the per-item rows into the array that becomes All. The order
        /// of this list, not the order of declaration, decides the row order within each heading,
        /// because InSection and InCategory filter All in sequence. It reads the static fields, and
        /// static initializers run in declaration order. All must therefore be declared below every
        /// row field it lists; a field declared after it would still be null here and would enter
        /// All as null.
        /// </summary>
        private static ConfigEntry[] BuildAll()
        {
            var list = new List<ConfigEntry>
            {
                StartingBudget, ForfeitBonus, LevelRewardMinimum, LevelRewardValue, CardSellValue, MinimumSellValue, MinimumGoldGain,
                BaseOptions, MaxOptions, RefreshBaseCost, RefreshCostScaling, ShopItemCost, ShopUnitCost, ShopItemRatio, GoldenItemChance,
                TimeBonusCountdown, TimeBonusDecreaseRate, EnemyHealth, EnemyDamage, EnemyModifierChance, GoldenEnemyReward,
            };
            //starting items and item rarities both derive from the same catalog, in step with it so a new item is configurable on arrival
            list.AddRange(StartingItemEntries);
            list.AddRange(ItemRarityEntries);
            return list.ToArray();
        }

        /// <summary>The item a starting-item entry configures, or null for any other entry.</summary>
        public static string ItemIdOf(ConfigEntry entry)
        {
            // The Category test matters because rarity ids also start with item_. For example,
            // item_rarity_abc sits under General, so this returns null instead of rarity_abc.
            if (entry == null || entry.Category != StartingItems)
                return null;
            return StripPrefix(entry.Id, ItemEntryPrefix);
        }

        /// <summary>The item a rarity entry configures, or null for any other entry.</summary>
        public static string RarityItemIdOf(ConfigEntry entry)
        {
            // Matching is by Section, so only rows under the Item Rarity heading pass. Faction
            // rarity rows use a different heading and a different prefix.
            if (entry == null || entry.Section != ItemRarity)
                return null;
            return StripPrefix(entry.Id, ItemRarityEntryPrefix);
        }

        /// <summary>A starting-unit row for a unit id the catalog doesn't know, reconstructed so a stored unit
        /// that stops existing (or a misspelled prefs key) stays listed — and so stays reachable to zero out.</summary>
        public static IntConfigEntry UnitEntry(string unitId)
        {
            // A null or empty id yields null, which StoredUnitEntries then skips.
            if (string.IsNullOrEmpty(unitId))
                return null;
            // The cache makes repeated calls for one id return the same instance, so listings
            // built at different times share rows. Nothing removes entries, so the dictionary
            // grows by one per distinct id seen.
            if (unitEntries.TryGetValue(unitId, out var cached))
                return cached;
            // The raw id doubles as the label, because no unit catalog is consulted here.
            var entry = new IntConfigEntry
            {
                Id = UnitEntryPrefix + unitId,
                Category = StartingUnits,
                Name = unitId,
                Default = 0,
                Min = 0,
                Max = MaxStartingCopies,
                Get = d => d.StartingUnitCount(unitId),
                Set = (d, v) => d.SetStartingUnitCount(unitId, v),
            };
            unitEntries[unitId] = entry;
            return entry;
        }

        /// <summary>The unit a starting-unit entry configures, or null for any other entry.</summary>
        public static string UnitIdOf(ConfigEntry entry)
        {
            if (entry == null || entry.Category != StartingUnits)
                return null;
            // This uses the same helper as ById, so both derive unit ids from entry ids
            // identically, and a bare unit_ id gives null.
            return UnitIdOfEntryId(entry.Id);
        }

        private static string UnitIdOfEntryId(string entryId)
        {
            return StripPrefix(entryId, UnitEntryPrefix);
        }

        /// <summary>Rows for the unit ids the file stores beyond the catalog's roster, so a hand-written id or one the
        /// game has since renamed stays listed, zero-able and cleanable like the rest.</summary>
        public static List<IntConfigEntry> StoredUnitEntries(ConfigData d)
        {
            var entries = new List<IntConfigEntry>();
            // A null file or a null map gives an empty list. The listing methods rely on this when
            // called with their default null argument.
            if (d == null || d.StartingUnits == null)
                return entries;
            // Every stored key gets a row, including units the game still has. All holds no unit
            // rows, so these are the only rows the Starting Units tab shows.
            foreach (var unitId in d.StartingUnits.Keys)
            {
                var entry = UnitEntry(unitId);
                if (entry != null)
                    entries.Add(entry);
            }
            return entries;
        }

        /// <summary>The rarity row a faction configures, built on first use so one only exists for a faction the game
        /// can name and so carries that faction's proper name. Null for a placeholder id.</summary>
        public static FloatConfigEntry FactionRarityEntry(string factionId)
        {
            // A null or empty id returns null before any lookup or caching.
            if (string.IsNullOrEmpty(factionId))
                return null;
            // Only resolved factions are ever put in this cache, so a hit always carries the
            // game's name and default.
            if (factionRarityEntries.TryGetValue(factionId, out var cached))
                return cached;
            //resolved without throwing, because the faction list may not be loaded while the file is being read
            Landfall.TABS.Faction faction = null;
            // Any exception from the lookup is swallowed and leaves faction null. The row then
            // falls back to the raw id as its label and 1 as its default.
            try
            {
                faction = FactionLookup.Find(factionId);
            }
            catch (Exception)
            {
            }
            var id = factionId;
            // For example, an id the lookup cannot find gets Default 1 and Name equal to the id,
            // and its Get reads FactionRarityOf(id, 1).
            var fallback = faction != null ? CardPools.DefaultFactionRarity(faction) : 1f;
            var name = faction != null && faction.Entity != null && !string.IsNullOrEmpty(faction.Entity.Name)
                ? faction.Entity.Name
                : factionId;
            // The declaration is split so Set can refer to its own entry. Set's flag compares the
            // new value with fallback, which is also the row's Default.
            FloatConfigEntry entry = null;
            entry = new FloatConfigEntry
            {
                Id = FactionRarityEntryPrefix + id,
                Category = General,
                Section = FactionRarity,
                Name = name,
                Default = fallback,
                Min = 0f,
                Max = MaxRarity,
                Get = d => d.FactionRarityOf(id, fallback),
                Set = (d, v) => d.SetFactionRarity(id, v, entry.Matches(v, fallback)),
            };
            //only remember a real faction, so a placeholder id can't grow a new row on each scan or call
            if (faction != null)
                factionRarityEntries[factionId] = entry;
            // An unresolved id gets a fresh, uncached instance on every call, so two lookups of it
            // are not reference-equal.
            return entry;
        }

        /// <summary>The faction a rarity entry configures, or null for any other entry.</summary>
        public static string FactionIdOf(ConfigEntry entry)
        {
            // Unlike ItemIdOf and UnitIdOf, there is no Category or Section test: the
            // faction_rarity_ prefix alone decides. An id equal to the bare prefix returns null.
            if (entry == null)
                return null;
            return StripPrefix(entry.Id, FactionRarityEntryPrefix);
        }

        /// <summary>Rows for the faction ids the file stores beyond the game's own, so a tuning for a faction this build
        /// can't see stays listed, resettable and cleanable like the rest.</summary>
        public static List<FloatConfigEntry> StoredFactionRarityEntries(ConfigData d)
        {
            var entries = new List<FloatConfigEntry>();
            if (d == null || d.FactionRarity == null)
                return entries;
            // Each stored key goes through FactionRarityEntry, which may call the game's faction
            // lookup. Keys for factions the game knows are included too; InSection drops any it
            // already listed from the roster.
            foreach (var factionId in d.FactionRarity.Keys)
            {
                var entry = FactionRarityEntry(factionId);
                if (entry != null)
                    entries.Add(entry);
            }
            return entries;
        }

        /// <summary>A bonus row built from the ids rather than a <see cref="FactionBonusDef"/>, so it exists
        /// for any (faction, bonus) the file stores - a vanilla bonus, one a mod registered and removed before this
        /// save, or one whose faction the game no longer knows - and stays cleanable. Null only for empty ids.</summary>
        public static IntConfigEntry BonusEntry(string factionId, string bonusId)
        {
            // Both halves are required; either one empty gives null, with nothing cached.
            if (string.IsNullOrEmpty(factionId) || string.IsNullOrEmpty(bonusId))
                return null;
            // The cache and the row Id both use ConfigData's combined key, so the Id is bonus_
            // followed by that key, and ById recovers the key by stripping bonus_.
            var key = ConfigData.BonusKey(factionId, bonusId);
            if (bonusEntries.TryGetValue(key, out var cached))
                return cached;
            // A bonus that FactionBonusCatalog does not know still gets a row, labelled with its
            // raw bonus id.
            var def = FactionBonusCatalog.ById(bonusId);
            var entry = new IntConfigEntry
            {
                Id = BonusEntryPrefix + key,
                Category = StartingBonuses,
                Name = def != null ? def.Title : bonusId,
                Default = 0,
                Min = 0,
                Max = MaxStartingBonusCopies,
                Get = d => d.StartingBonusCount(key),
                Set = (d, v) => d.SetStartingBonusCount(key, v),
            };
            // Every row built is cached, whether or not the bonus resolved, unlike unresolved
            // faction rows.
            bonusEntries[key] = entry;
            return entry;
        }

        /// <summary>
        /// Reverses the Id built in BonusEntry. An id without the bonus_ prefix, or the bare
        /// prefix, gives null.
        /// </summary>
        private static string BonusKeyOfEntryId(string entryId)
        {
            return StripPrefix(entryId, BonusEntryPrefix);
        }

        private static string StripPrefix(string id, string prefix)
        {
            // Returns the remainder after the prefix, or null when the id is null, lacks the
            // prefix or is exactly the prefix. For example, unit_abc with unit_ gives abc, while
            // unit_ alone gives null rather than an empty id.
            if (id == null || !id.StartsWith(prefix) || id.Length == prefix.Length)
                return null;
            return id.Substring(prefix.Length);
        }

        /// <summary>One row per bonus grant the file stores beyond those a faction still offers, so a grant made when the
        /// game had a bonus that has since been removed, or for a faction the game no longer knows, stays listed,
        /// resettable and cleanable like the rest. A stored key that doesn't split into faction and bonus is skipped.</summary>
        public static List<IntConfigEntry> StoredBonusEntries(ConfigData d)
        {
            var entries = new List<IntConfigEntry>();
            if (d == null || d.StartingBonuses == null)
                return entries;
            foreach (var key in d.StartingBonuses.Keys)
            {
                string factionId, bonusId;
                // Keys that SplitBonusKey rejects are skipped, because BonusEntry needs both a
                // faction id and a bonus id.
                if (!ConfigData.SplitBonusKey(key, out factionId, out bonusId))
                    continue;
                var entry = BonusEntry(factionId, bonusId);
                if (entry != null)
                    entries.Add(entry);
            }
            return entries;
        }

        /// <summary>Every entry a file can touch: the catalog's own, plus one for each unit, bonus or faction id the file
        /// stores — so leftovers the catalog doesn't publish can be zeroed in place and then cleaned away on save.</summary>
        public static List<ConfigEntry> EntriesFor(ConfigData d)
        {
            // The copy of All keeps callers from altering the shared array. All contains no unit,
            // bonus or faction rarity rows, so appending the stored ones cannot duplicate a row.
            // The faction rows here are only those the file stores, not the game's whole roster.
            var entries = new List<ConfigEntry>(All);
            entries.AddRange(StoredUnitEntries(d));
            entries.AddRange(StoredBonusEntries(d));
            entries.AddRange(StoredFactionRarityEntries(d));
            return entries;
        }

        /// <summary>
        /// The search runs in this order: the fixed rows in All, which include every starting-item
        /// and item-rarity row, then bonus keys, then faction rarity ids, then unit ids. Item ids
        /// are found only by the loop over All, since there is no lazy builder for them. The later
        /// branches build a row and may cache it, so looking up a stored id also creates its row.
        /// </summary>
        public static ConfigEntry ById(string id)
        {
            foreach (var entry in All)
            {
                if (entry.Id == id)
                    return entry;
            }
            //a stored starting bonus is not in the fixed catalog (it is one row per unlocked bonus), so look it up directly
            string factionId, bonusId;
            // For example, bonus_ followed by the combined key for faction F and bonus B splits
            // into F and B and returns that pair's cached or new row.
            if (ConfigData.SplitBonusKey(BonusKeyOfEntryId(id), out factionId, out bonusId))
                return BonusEntry(factionId, bonusId);
            //likewise a stored faction rarity, then a stored unit
            var factionIdOf = StripPrefix(id, FactionRarityEntryPrefix);
            if (factionIdOf != null)
                return FactionRarityEntry(factionIdOf);
            // This branch is reached for anything else. A unit_ id builds and caches a unit row;
            // any other unmatched id returns null.
            var unitId = UnitIdOfEntryId(id);
            return unitId != null ? UnitEntry(unitId) : null;
        }

        /// <summary>
        /// Searches Categories, the user tabs followed by the dev tabs, and returns null for an
        /// unknown id.
        /// </summary>
        public static ConfigCategory CategoryById(string id)
        {
            foreach (var c in Categories)
            {
                if (c.Id == id)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Returns one tab's rows: All's rows in All's order, then the tab's stored extras from d.
        /// With d null, only All's rows come back. For General, the extras are stored faction
        /// rarity rows only, so roster factions absent from the file are not listed here, unlike in
        /// InSection.
        /// </summary>
        public static List<ConfigEntry> InCategory(string categoryId, ConfigData d = null)
        {
            var list = new List<ConfigEntry>();
            foreach (var entry in All)
            {
                if (entry.Category == categoryId)
                    list.Add(entry);
            }
            if (categoryId == StartingUnits)
                list.AddRange(StoredUnitEntries(d));
            else if (categoryId == StartingBonuses)
                list.AddRange(StoredBonusEntries(d));
            else if (categoryId == General)
                list.AddRange(StoredFactionRarityEntries(d));
            return list;
        }

        /// <summary>
        /// Returns one heading's rows. The faction heading is assembled from the live roster plus
        /// stored ids; every other heading is a filter of All, kept in All's order.
        /// </summary>
        public static List<ConfigEntry> InSection(string sectionId, ConfigData d = null)
        {
            var list = new List<ConfigEntry>();
            if (sectionId == FactionRarity)
            {
                //one row per faction the game can name, in its own roster order, plus any the file stores beyond those
                var seen = new HashSet<string>();
                // For example, a roster of A (index 0) and B (index 1), with a file storing B and
                // Z, gives rows A, B, Z. B is not repeated because seen already holds it.
                try
                {
                    // OrderBy runs lazily inside the try, so a failure while enumerating or
                    // sorting is caught as well. Rows added before a failure stay in the list.
                    foreach (var f in FactionLookup.PlayableFactions().OrderBy(f => f.index))
                    {
                        var factionId = FactionLookup.IdOf(f);
                        // Factions with no id or an id already seen are skipped, so each faction
                        // gets exactly one row.
                        if (factionId == null || seen.Contains(factionId))
                            continue;
                        seen.Add(factionId);
                        var entry = FactionRarityEntry(factionId);
                        if (entry != null)
                            list.Add(entry);
                    }
                }
                catch (Exception e)
                {
                    // After this warning the heading still receives the stored rows, so values
                    // kept in the file stay editable when the roster cannot be read.
                    Log.Warn("Faction list unavailable for the rarity rows: " + e.Message);
                }
                foreach (var entry in StoredFactionRarityEntries(d))
                {
                    // Stored rows are checked against seen by id, so a faction the roster already
                    // listed is not added twice.
                    var factionId = FactionIdOf(entry);
                    if (factionId != null && !seen.Contains(factionId))
                    {
                        seen.Add(factionId);
                        list.Add(entry);
                    }
                }
                return list;
            }
            foreach (var entry in All)
            {
                if (entry.Section == sectionId)
                    list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// The catalog entries of a heading as the <em>file</em> holds them: for the faction rarity heading this adds
        /// the rows the file stores, so a modified check also covers rows the live roster could not supply.
        /// </summary>
        public static List<ConfigEntry> StoredInSection(ConfigData d, string sectionId)
        {
            // Unlike InSection, this never enumerates the playable roster; the per-id lookups
            // inside FactionRarityEntry are already guarded. For the faction heading, All supplies
            // no rows, so only the stored ones are checked.
            var list = new List<ConfigEntry>();
            foreach (var entry in All)
            {
                if (entry.Section == sectionId)
                    list.Add(entry);
            }
            if (sectionId == FactionRarity)
                list.AddRange(StoredFactionRarityEntries(d));
            return list;
        }

        /// <summary>
        /// Returns true at the first row not at its default. A tab with no rows, or an unknown id,
        /// counts as unmodified. Stored extras count too, so a leftover unit row away from its
        /// default marks Starting Units modified.
        /// </summary>
        public static bool IsCategoryModified(ConfigData d, string categoryId)
        {
            foreach (var entry in InCategory(categoryId, d))
            {
                if (!entry.IsDefault(d))
                    return true;
            }
            return false;
        }

        /// <summary>Whether any of the user tabs holds custom settings; the dev-only tabs are skipped.</summary>
        public static bool IsCustom(ConfigData d)
        {
            foreach (var category in UserCategories)
            {
                // Iterating UserCategories rather than Categories is what keeps the dev tabs out
                // of this check.
                if (IsCategoryModified(d, category.Id))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the file's view of the heading, so a faction row counts only if the file stores it.
        /// Roster factions absent from the file are never checked.
        /// </summary>
        public static bool IsSectionModified(ConfigData d, string sectionId)
        {
            foreach (var entry in StoredInSection(d, sectionId))
            {
                if (!entry.IsDefault(d))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each Id here must equal the Category of its rows; otherwise InCategory finds nothing for
        /// that tab.
        /// </summary>
        public static readonly ConfigCategory[] UserCategories =
        {
            new ConfigCategory { Id = General, Name = "General" },
            new ConfigCategory { Id = StartingItems, Name = "Starting Items" },
            new ConfigCategory { Id = StartingUnits, Name = "Starting Units" },
            new ConfigCategory { Id = StartingBonuses, Name = "Starting Bonuses" },
        };
        /// <summary>
        /// Because this is empty, IsDevCategory is always false and Categories holds the same tabs
        /// as UserCategories.
        /// </summary>
        public static readonly ConfigCategory[] DevCategories = new ConfigCategory[0];

        /// <summary>
        /// This must stay below both arrays. Static initializers run in declaration order, and
        /// Concat would throw on a still-null array during type initialization.
        /// </summary>
        public static readonly ConfigCategory[] Categories = UserCategories.Concat(DevCategories).ToArray();

        /// <summary>
        /// Gives the heading order on the General tab. The two rarity tables start collapsed, and
        /// the other headings start open.
        /// </summary>
        public static readonly ConfigSection[] Sections =
        {
            new ConfigSection { Id = Economy, Category = General, Name = "Economy", StartsExpanded = true },
            new ConfigSection { Id = CardChoices, Category = General, Name = "Card Choices", StartsExpanded = true },
            new ConfigSection { Id = ShopSection, Category = General, Name = "Shop", StartsExpanded = true },
            new ConfigSection { Id = TimeBonus, Category = General, Name = "Time Bonus", StartsExpanded = true },
            new ConfigSection { Id = EnemyModifierSection, Category = General, Name = "Enemy Modifiers", StartsExpanded = true },
            //the two case-by-case tables, each sectioned on its own
            new ConfigSection { Id = FactionRarity, Category = General, Name = "Faction Rarity", StartsExpanded = false },
            new ConfigSection { Id = ItemRarity, Category = General, Name = "Item Rarity", StartsExpanded = false },
        };

        /// <summary>
        /// This is the only fixed row with no Tune delegate. Its default is 1000, within 0 to
        /// MaxGold.
        /// </summary>
        public static readonly IntConfigEntry StartingBudget = new IntConfigEntry
        {
            Id = "starting_budget",
            Category = General,
            Section = Economy,
            Name = "Starting Budget",
            Default = 1000,
            Min = 0,
            Max = MaxGold,
            Get = d => d.StartingBudget,
            Set = (d, v) => d.StartingBudget = v,
        };
        public static readonly IntConfigEntry ForfeitBonus = new IntConfigEntry
        {
            Id = "forfeit_bonus",
            Category = General,
            Section = Economy,
            Name = "Forfeit Bonus",
            Default = 20,
            Min = 0,
            Max = MaxGold,
            Get = d => d.ForfeitBonus,
            Set = (d, v) => d.ForfeitBonus = v,
            Tune = (t, v) => t.ForfeitBonus = v,
        };
        public static readonly IntConfigEntry LevelRewardMinimum = new IntConfigEntry
        {
            Id = "level_reward_minimum",
            Category = General,
            Section = Economy,
            Name = "Level Reward Minimum",
            Default = 50,
            Min = 0,
            Max = MaxGold,
            Get = d => d.LevelRewardMinimum,
            Set = (d, v) => d.LevelRewardMinimum = v,
            Tune = (t, v) => t.LevelRewardMinimum = v,
        };
        /// <summary>
        /// Percent floats store fractions, so 0.15 is the default here. This row's ceiling reuses
        /// MaxRarity, allowing values up to 100.
        /// </summary>
        public static readonly FloatConfigEntry LevelRewardValue = new FloatConfigEntry
        {
            Id = "level_reward_value",
            Category = General,
            Section = Economy,
            Name = "Level Reward Value",
            Default = 0.15f,
            Min = 0f,
            Max = MaxRarity,
            Percent = true,
            Get = d => d.LevelRewardValue,
            Set = (d, v) => d.LevelRewardValue = v,
            Tune = (t, v) => t.LevelRewardValue = v,
        };
        public static readonly IntConfigEntry RefreshBaseCost = new IntConfigEntry
        {
            Id = "refresh_base_cost",
            Category = General,
            Section = CardChoices,
            Name = "Refresh Base Cost",
            Default = 10,
            Min = 0,
            Max = MaxGold,
            Get = d => d.RefreshBaseCost,
            Set = (d, v) => d.RefreshBaseCost = v,
            Tune = (t, v) => t.RefreshBaseCost = v,
        };
        public static readonly IntConfigEntry RefreshCostScaling = new IntConfigEntry
        {
            Id = "refresh_cost_scaling",
            Category = General,
            Section = CardChoices,
            Name = "Refresh Cost Scaling",
            Default = 10,
            Min = 0,
            Max = MaxGold,
            Get = d => d.RefreshCostScaling,
            Set = (d, v) => d.RefreshCostScaling = v,
            Tune = (t, v) => t.RefreshCostScaling = v,
        };
        /// <summary>
        /// Card Options and Max Card Options are each bounded to 1 through MaxOptionCap on their
        /// own, with defaults of 3 and 6.
        /// </summary>
        public static readonly IntConfigEntry BaseOptions = new IntConfigEntry
        {
            Id = "base_options",
            Category = General,
            Section = CardChoices,
            Name = "Card Options",
            Default = 3,
            Min = 1,
            Max = MaxOptionCap,
            Get = d => d.BaseOptions,
            Set = (d, v) => d.BaseOptions = v,
            Tune = (t, v) => t.BaseOptions = v,
        };
        public static readonly IntConfigEntry MaxOptions = new IntConfigEntry
        {
            Id = "max_options",
            Category = General,
            Section = CardChoices,
            Name = "Max Card Options",
            Default = 6,
            Min = 1,
            Max = MaxOptionCap,
            Get = d => d.MaxOptions,
            Set = (d, v) => d.MaxOptions = v,
            Tune = (t, v) => t.MaxOptions = v,
        };
        /// <summary>
        /// The integer countdown is bounded from 1 to 3600, so the floor keeps it from being set to
        /// zero.
        /// </summary>
        public static readonly IntConfigEntry TimeBonusCountdown = new IntConfigEntry
        {
            Id = "time_bonus_countdown",
            Category = General,
            Section = TimeBonus,
            Name = "Time Bonus Countdown",
            Default = 10,
            Min = 1,
            Max = 3600,
            Get = d => d.TimeBonusCountdown,
            Set = (d, v) => d.TimeBonusCountdown = v,
            Tune = (t, v) => t.TimeBonusCountdown = v,
        };
        /// <summary>
        /// This is a fraction from 0 to 1, defaulting to 0.75.
        /// </summary>
        public static readonly FloatConfigEntry TimeBonusDecreaseRate = new FloatConfigEntry
        {
            Id = "time_bonus_decrease_rate",
            Category = General,
            Section = TimeBonus,
            Name = "Time Bonus Decrease Rate",
            Default = 0.75f,
            Min = 0f,
            Max = 1f,
            Percent = true,
            Get = d => d.TimeBonusDecreaseRate,
            Set = (d, v) => d.TimeBonusDecreaseRate = v,
            Tune = (t, v) => t.TimeBonusDecreaseRate = v,
        };
        /// <summary>
        /// This is a whole-number gold cost, defaulting to 100, with MaxGold as its ceiling.
        /// </summary>
        public static readonly IntConfigEntry ShopItemCost = new IntConfigEntry
        {
            Id = "shop_item_cost",
            Category = General,
            Section = ShopSection,
            Name = "Shop Item Cost",
            Default = 100,
            Min = 0,
            Max = MaxGold,
            Get = d => d.ShopItemCost,
            Set = (d, v) => d.ShopItemCost = v,
            Tune = (t, v) => t.ShopItemCost = v,
        };
        /// <summary>
        /// The default is a float approximation of one third, within a 0 to 1 range.
        /// </summary>
        public static readonly FloatConfigEntry ShopItemRatio = new FloatConfigEntry
        {
            Id = "shop_item_ratio",
            Category = General,
            Section = ShopSection,
            Name = "Shop Item Ratio",
            Default = 0.3333333f,
            Min = 0f,
            Max = 1f,
            Percent = true,
            Get = d => d.ShopItemRatio,
            Set = (d, v) => d.ShopItemRatio = v,
            Tune = (t, v) => t.ShopItemRatio = v,
        };
        /// <summary>
        /// This is a probability-style fraction from 0 to 1, defaulting to 0.05; Enemy Modifier
        /// Chance uses the same range and default.
        /// </summary>
        public static readonly FloatConfigEntry GoldenItemChance = new FloatConfigEntry
        {
            Id = "golden_item_chance",
            Category = General,
            Section = ShopSection,
            Name = "Golden Item Chance",
            Default = 0.05f,
            Min = 0f,
            Max = 1f,
            Percent = true,
            Get = d => d.GoldenItemChance,
            Set = (d, v) => d.GoldenItemChance = v,
            Tune = (t, v) => t.GoldenItemChance = v,
        };
        /// <summary>
        /// Health and damage share a range of 0.1 to 10 around a default of 1, so either can drop
        /// to a tenth of the default or rise tenfold.
        /// </summary>
        public static readonly FloatConfigEntry EnemyHealth = new FloatConfigEntry
        {
            Id = "enemy_health",
            Category = General,
            Section = EnemyModifierSection,
            Name = "Enemy Health",
            Default = 1f,
            Min = 0.1f,
            Max = 10f,
            Percent = true,
            Get = d => d.EnemyHealth,
            Set = (d, v) => d.EnemyHealth = v,
            Tune = (t, v) => t.EnemyHealth = v,
        };
        public static readonly FloatConfigEntry EnemyDamage = new FloatConfigEntry
        {
            Id = "enemy_damage",
            Category = General,
            Section = EnemyModifierSection,
            Name = "Enemy Damage",
            Default = 1f,
            Min = 0.1f,
            Max = 10f,
            Percent = true,
            Get = d => d.EnemyDamage,
            Set = (d, v) => d.EnemyDamage = v,
            Tune = (t, v) => t.EnemyDamage = v,
        };
        public static readonly FloatConfigEntry EnemyModifierChance = new FloatConfigEntry
        {
            Id = "enemy_modifier_chance",
            Category = General,
            Section = EnemyModifierSection,
            Name = "Enemy Modifier Chance",
            Default = 0.05f,
            Min = 0f,
            Max = 1f,
            Percent = true,
            Get = d => d.EnemyModifierChance,
            Set = (d, v) => d.EnemyModifierChance = v,
            Tune = (t, v) => t.EnemyModifierChance = v,
        };
        /// <summary>
        /// This is an integer reward with a default of 10, bounded by MaxGold like the other gold
        /// rows.
        /// </summary>
        public static readonly IntConfigEntry GoldenEnemyReward = new IntConfigEntry
        {
            Id = "golden_enemy_reward",
            Category = General,
            Section = EnemyModifierSection,
            Name = "Golden Enemy Reward",
            Default = 10,
            Min = 0,
            Max = MaxGold,
            Get = d => d.GoldenEnemyReward,
            Set = (d, v) => d.GoldenEnemyReward = v,
            Tune = (t, v) => t.GoldenEnemyReward = v,
        };
        /// <summary>
        /// It is a float despite its cost name, defaulting to 0.2 with MaxRarity as its ceiling,
        /// unlike the integer Shop Item Cost.
        /// </summary>
        public static readonly FloatConfigEntry ShopUnitCost = new FloatConfigEntry
        {
            Id = "shop_unit_cost",
            Category = General,
            Section = ShopSection,
            Name = "Shop Unit Cost",
            Default = 0.2f,
            Min = 0f,
            Max = MaxRarity,
            Percent = true,
            Get = d => d.ShopUnitCost,
            Set = (d, v) => d.ShopUnitCost = v,
            Tune = (t, v) => t.ShopUnitCost = v,
        };
        /// <summary>
        /// The default of 0 is also the floor of this row's range.
        /// </summary>
        public static readonly FloatConfigEntry CardSellValue = new FloatConfigEntry
        {
            Id = "card_sell_value",
            Category = General,
            Section = Economy,
            Name = "Card Sell Value",
            Default = 0f,
            Min = 0f,
            Max = MaxRarity,
            Percent = true,
            Get = d => d.CardSellValue,
            Set = (d, v) => d.CardSellValue = v,
            Tune = (t, v) => t.CardSellValue = v,
        };
        public static readonly IntConfigEntry MinimumSellValue = new IntConfigEntry
        {
            Id = "minimum_sell_value",
            Category = General,
            Section = Economy,
            Name = "Minimum Sell Value",
            Default = 10,
            Min = 0,
            Max = MaxGold,
            Get = d => d.MinimumSellValue,
            Set = (d, v) => d.MinimumSellValue = v,
            Tune = (t, v) => t.MinimumSellValue = v,
        };
        /// <summary>
        /// The default of 1 sits one above the floor of 0.
        /// </summary>
        public static readonly IntConfigEntry MinimumGoldGain = new IntConfigEntry
        {
            Id = "minimum_gold_gain",
            Category = General,
            Section = Economy,
            Name = "Minimum Gold Gain",
            Default = 1,
            Min = 0,
            Max = MaxGold,
            Get = d => d.MinimumGoldGain,
            Set = (d, v) => d.MinimumGoldGain = v,
            Tune = (t, v) => t.MinimumGoldGain = v,
        };
        //Appearance tab: no min/max/tune — this is a whole hex code, not a clamped number.
        public static readonly ColorConfigEntry CustomRunColor = new ColorConfigEntry
        {
            Id = "custom_run_color",
            Category = Appearance,
            Name = "Custom Run Color",
            Default = "#ECC700",
            Get = d => d.CustomRunColor,
            Set = (d, v) => d.CustomRunColor = v,
        };
        //one starting-item row and one item-rarity row per catalog entry
        public static readonly IntConfigEntry[] StartingItemEntries = BuildStartingItemEntries();
        public static readonly FloatConfigEntry[] ItemRarityEntries = BuildItemRarityEntries();
        /// <summary>
        /// All is initialized after every fixed row field and both generated arrays, because
        /// BuildAll reads them all when this runs.
        /// </summary>
        public static readonly ConfigEntry[] All = BuildAll();
        // id → entry, so lookups don't rebuild each unit or bonus list that users may have configured
        private static readonly Dictionary<string, IntConfigEntry> unitEntries = new Dictionary<string, IntConfigEntry>();
        /// <summary>
        /// Only resolved factions are cached here, while the unit and bonus caches keep every row
        /// they build. These caches are declared after All, which works because their first use
        /// comes from later method calls, not from BuildAll.
        /// </summary>
        private static readonly Dictionary<string, FloatConfigEntry> factionRarityEntries = new Dictionary<string, FloatConfigEntry>();
        private static readonly Dictionary<string, IntConfigEntry> bonusEntries = new Dictionary<string, IntConfigEntry>();
    }
}
