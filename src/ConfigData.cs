/*
 * Holds the player's roguelike settings as one JSON-serialized object and serves them to the run
 * through a static store that loads lazily. ConfigStore loads the file once, hands older versions
 * to Migrate, and runs Normalize, which drops unknown or nameless map keys and then sanitizes each
 * catalog entry. Readers go through ConfigStore properties that clamp every value as it is read
 * and list only non-zero counts or non-default weights. Writers go through the Apply and Reset
 * methods, and each change they make is saved at once. StoredMap gives all the map-backed settings
 * the same get-with-fallback and set-or-remove behaviour.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    [Serializable]
    public class ConfigData
    {
        /// <summary>
        /// Normalize stamps this into Version. The store receives it together with Migrate, which
        /// compares a file's stored version against 2.
        /// </summary>
        public const int CurrentVersion = 2;

        public int Version = CurrentVersion;
        public int StartingBudget = 1000;
        public float CardSellValue;
        public int ForfeitBonus = 20;
        public int LevelRewardMinimum = 50;
        public float LevelRewardValue = 0.15f;
        public int RefreshBaseCost = 10;
        public int RefreshCostScaling = 10;
        public int BaseOptions = 3;
        public int MaxOptions = 6;
        public int TimeBonusCountdown = 10;
        public float TimeBonusDecreaseRate = 0.75f;
        public int ShopItemCost = 100;
        public float ShopItemRatio = 0.33333334f;
        public float GoldenItemChance = 0.05f;
        public float ShopUnitCost = 1.0f / 5.0f;
        public int MinimumSellValue = 10;
        public int MinimumGoldGain = 1;
        /// <summary>
        /// The JSON name differs from the field name, so config files keep reading and writing the
        /// key GoldenEnemyChance.
        /// </summary>
        [JsonProperty("GoldenEnemyChance")]
        public float EnemyModifierChance = 5.0f / 100.0f;
        public int GoldenEnemyReward = 10;
        public float EnemyHealth = 1.0f;
        public float EnemyDamage = 1.0f;
        /// <summary>
        /// These maps are keyed by id and hold only non-default entries. The count setters remove a
        /// key at zero, and the rarity setters remove it when told the value is the default, so a
        /// missing key reads as its fallback.
        /// </summary>
        public Dictionary<string, int> StartingItems = new Dictionary<string, int>();
        public Dictionary<string, int> StartingUnits = new Dictionary<string, int>();
        public Dictionary<string, float> FactionRarity = new Dictionary<string, float>();
        public Dictionary<string, float> ItemRarity = new Dictionary<string, float>();
        public Dictionary<string, int> StartingBonuses = new Dictionary<string, int>();
        public string CustomRunColor = ConfigStore.DefaultCustomRunColor;

        /// <summary>
        /// Null maps are replaced first because the loops below enumerate them. Each loop copies
        /// the keys into a new list before removing any, since removing from a Dictionary while
        /// enumerating its Keys throws. A starting bonus key survives only if it splits into a
        /// faction and a bonus id and that bonus id is in the catalog. Entry sanitizing runs last,
        /// once the maps hold only usable keys.
        /// </summary>
        public void Normalize()
        {
            Version = CurrentVersion;
            if (StartingItems == null) StartingItems = new Dictionary<string, int>();
            foreach (var itemId in new List<string>(StartingItems.Keys))
            {
                if (ItemCatalog.ById(itemId) == null)
                {
                    Log.Warn("config.json names an unknown item '" + itemId + "'; ignored.");
                    StartingItems.Remove(itemId);
                }
            }
            if (StartingUnits == null) StartingUnits = new Dictionary<string, int>();
            if (FactionRarity == null) FactionRarity = new Dictionary<string, float>();
            if (ItemRarity == null) ItemRarity = new Dictionary<string, float>();
            if (StartingBonuses == null) StartingBonuses = new Dictionary<string, int>();
            DropEmptyKeys(StartingUnits, "starting unit");
            DropEmptyKeys(FactionRarity, "faction weight");
            DropEmptyKeys(ItemRarity, "item weight");
            DropEmptyKeys(StartingBonuses, "starting bonus");
            foreach (var itemId in new List<string>(ItemRarity.Keys))
            {
                if (ItemCatalog.ById(itemId) == null)
                {
                    Log.Warn("config.json weighs an unknown item '" + itemId + "'; ignored.");
                    ItemRarity.Remove(itemId);
                }
            }
            foreach (var key in new List<string>(StartingBonuses.Keys))
            {
                string factionId;
                string bonusId;
                if (!SplitBonusKey(key, out factionId, out bonusId) || FactionBonusCatalog.ById(bonusId) == null)
                {
                    Log.Warn("config.json names an unknown starting bonus '" + key + "'; ignored.");
                    StartingBonuses.Remove(key);
                }
            }
            foreach (var entry in ConfigCatalog.EntriesFor(this)) entry.Sanitize(this);
            ConfigCatalog.CustomRunColor.Sanitize(this);
        }

        /// <summary>
        /// Logs each removal with the given label, so the warning names the setting that held the
        /// nameless key.
        /// </summary>
        private static void DropEmptyKeys<T>(Dictionary<string, T> map, string what)
        {
            foreach (var key in new List<string>(map.Keys))
            {
                if (string.IsNullOrEmpty(key))
                {
                    Log.Warn("config.json holds a nameless " + what + " (an empty key); ignored.");
                    map.Remove(key);
                }
            }
        }

        public int StartingItemCount(string itemId)
        {
            return StoredMap.Get(StartingItems, itemId, 0);
        }

        /// <summary>
        /// A count of zero removes the item, so zeros are never stored and StartingItemCount still
        /// reads 0 through its fallback.
        /// </summary>
        public void SetStartingItemCount(string itemId, int count)
        {
            StoredMap.Set(ref StartingItems, itemId, count, count == 0);
        }

        public int StartingUnitCount(string unitId)
        {
            return StoredMap.Get(StartingUnits, unitId, 0);
        }

        public void SetStartingUnitCount(string unitId, int count)
        {
            StoredMap.Set(ref StartingUnits, unitId, count, count == 0);
        }

        /// <summary>
        /// The caller supplies the fallback, so a faction with no stored weight reads whatever
        /// default that caller uses.
        /// </summary>
        public float FactionRarityOf(string factionId, float fallback)
        {
            return StoredMap.Get(FactionRarity, factionId, fallback);
        }

        /// <summary>
        /// When isDefault is true the key is removed rather than stored, which keeps default
        /// weights out of the JSON.
        /// </summary>
        public void SetFactionRarity(string factionId, float value, bool isDefault)
        {
            StoredMap.Set(ref FactionRarity, factionId, value, isDefault);
        }

        /// <summary>
        /// Items with no stored weight read 1.
        /// </summary>
        public float ItemRarityOf(string itemId)
        {
            return StoredMap.Get(ItemRarity, itemId, 1f);
        }

        public void SetItemRarity(string itemId, float value, bool isDefault)
        {
            StoredMap.Set(ref ItemRarity, itemId, value, isDefault);
        }

        /// <summary>
        /// Joins the two ids with '|' into the form SplitBonusKey parses: "f" and "b" give "f|b".
        /// </summary>
        public static string BonusKey(string factionId, string bonusId)
        {
            return factionId + "|" + bonusId;
        }

        /// <summary>
        /// Splits at the first '|' and rejects a key that has no '|', starts with one or ends with
        /// one; on failure both outs stay null. For "a|b|c" the split index is 1, so the faction is
        /// "a" and the bonus is "b|c".
        /// </summary>
        public static bool SplitBonusKey(string key, out string factionId, out string bonusId)
        {
            factionId = null;
            bonusId = null;
            if (string.IsNullOrEmpty(key)) return false;
            int split = key.IndexOf('|');
            if (split <= 0 || split >= key.Length - 1) return false;
            factionId = key.Substring(0, split);
            bonusId = key.Substring(split + 1);
            return true;
        }

        public int StartingBonusCount(string key)
        {
            return StoredMap.Get(StartingBonuses, key, 0);
        }

        public void SetStartingBonusCount(string key, int count)
        {
            StoredMap.Set(ref StartingBonuses, key, count, count == 0);
        }
    }

    static class StoredMap
    {
        /// <summary>
        /// Returns the fallback for a null map, a null id or a missing key.
        /// </summary>
        public static T Get<T>(Dictionary<string, T> map, string id, T fallback)
        {
            T value;
            return map != null && id != null && map.TryGetValue(id, out value) ? value : fallback;
        }

        /// <summary>
        /// Ignores a null id. Creates the map through ref when it is null, so the caller's field
        /// receives the new map. When drop is true the key is removed instead of written.
        /// </summary>
        public static void Set<T>(ref Dictionary<string, T> map, string id, T value, bool drop)
        {
            if (id == null) return;
            if (map == null) map = new Dictionary<string, T>();
            if (drop) map.Remove(id);
            else map[id] = value;
        }
    }

    public static class ConfigStore
    {
        /// <summary>
        /// Wires Normalize and Migrate into the JSON store, which is built once with the current
        /// version number.
        /// </summary>
        static readonly JsonStore<ConfigData> store = new JsonStore<ConfigData>(
            "config", "Config", "using the defaults", ConfigData.CurrentVersion,
            data => { data.Normalize(); return null; },
            Migrate);

        /// <summary>
        /// Stays null until Data is first read; after that every property and Apply method works on
        /// this single instance.
        /// </summary>
        static ConfigData data;

        public const string DefaultCustomRunColor = "#ECC700";

        /// <summary>
        /// Configs stored before version 2 lose their StartingBudget key here. The log reports
        /// 1000, the field's declared default.
        /// </summary>
        static bool Migrate(Newtonsoft.Json.Linq.JObject jo, int version)
        {
            if (version < 2 && jo.Remove("StartingBudget"))
            {
                Log.Info("config.json: Starting Budget reset to the new default (" + 1000 + ").");
            }
            return true;
        }

        public static string SavePath { get { return store.SavePath; } }

        public static ConfigData Data
        {
            get
            {
                // Loads only on first access. A null from the store falls back to a fresh
                // ConfigData that holds every field default.
                if (data == null) data = store.Load() ?? new ConfigData();
                return data;
            }
        }

        /// <summary>
        /// Clamped to the catalog entry's range at read time rather than relying on the stored
        /// field.
        /// </summary>
        public static int StartingBudget { get { return ConfigCatalog.StartingBudget.Clamp(Data.StartingBudget); } }

        public static Color CustomRunColor { get { return ConfigCatalog.CustomRunColor.ColorOf(Data); } }

        /// <summary>
        /// Lists faction weights that have a stored entry, each clamped to its entry's range.
        /// Entries whose faction id cannot be resolved are skipped.
        /// </summary>
        public static List<KeyValuePair<string, float>> FactionRarities
        {
            get
            {
                var rarities = new List<KeyValuePair<string, float>>();
                foreach (var entry in ConfigCatalog.StoredFactionRarityEntries(Data))
                {
                    string id = ConfigCatalog.FactionIdOf(entry);
                    if (id != null) rarities.Add(new KeyValuePair<string, float>(id, entry.Clamp(entry.Get(Data))));
                }
                return rarities;
            }
        }

        /// <summary>
        /// Lists only weights that still differ from their entry default after clamping, so an item
        /// missing from the list has its default weight.
        /// </summary>
        public static List<KeyValuePair<string, float>> ItemRarities
        {
            get
            {
                var rarities = new List<KeyValuePair<string, float>>();
                foreach (var entry in ConfigCatalog.ItemRarityEntries)
                {
                    float value = entry.Clamp(entry.Get(Data));
                    if (!entry.Matches(value, entry.Default))
                        rarities.Add(new KeyValuePair<string, float>(ConfigCatalog.RarityItemIdOf(entry), value));
                }
                return rarities;
            }
        }

        /// <summary>
        /// Counts are clamped and zeros are skipped. The returned key is the entry Id with its
        /// "bonus_" prefix cut off.
        /// </summary>
        public static List<KeyValuePair<string, int>> StartingBonuses
        {
            get
            {
                var bonuses = new List<KeyValuePair<string, int>>();
                foreach (var entry in ConfigCatalog.StoredBonusEntries(Data))
                {
                    int count = entry.Clamp(entry.Get(Data));
                    if (count > 0) bonuses.Add(new KeyValuePair<string, int>(entry.Id.Substring("bonus_".Length), count));
                }
                return bonuses;
            }
        }

        /// <summary>
        /// Walks every starting item entry, not only the stored ones, and keeps counts above zero
        /// after clamping.
        /// </summary>
        public static List<KeyValuePair<string, int>> StartingItems
        {
            get
            {
                var items = new List<KeyValuePair<string, int>>();
                foreach (var entry in ConfigCatalog.StartingItemEntries)
                {
                    int count = entry.Clamp(entry.Get(Data));
                    if (count > 0) items.Add(new KeyValuePair<string, int>(ConfigCatalog.ItemIdOf(entry), count));
                }
                return items;
            }
        }

        public static List<KeyValuePair<string, int>> StartingUnits
        {
            get
            {
                var units = new List<KeyValuePair<string, int>>();
                foreach (var entry in ConfigCatalog.StoredUnitEntries(Data))
                {
                    int count = entry.Clamp(entry.Get(Data));
                    if (count > 0) units.Add(new KeyValuePair<string, int>(ConfigCatalog.UnitIdOf(entry), count));
                }
                return units;
            }
        }

        /// <summary>
        /// Returns false and skips saving when the entry is null or rejects the text.
        /// </summary>
        public static bool ApplyText(ConfigEntry entry, string text)
        {
            if (entry == null || !entry.TryApplyText(Data, text)) return false;
            Save();
            return true;
        }

        public static void ApplyInt(IntConfigEntry entry, int value)
        {
            if (entry == null) return;
            entry.Apply(Data, value);
            Save();
        }

        /// <summary>
        /// NaN and infinities are dropped before anything changes. The value is rounded to the
        /// entry's decimals first and clamped second, so the rounding cannot push it past a bound.
        /// </summary>
        public static void ApplyFloat(FloatConfigEntry entry, float value)
        {
            if (entry == null || float.IsNaN(value) || float.IsInfinity(value)) return;
            entry.Set(Data, entry.Clamp(entry.RoundToDecimals(value)));
            Save();
        }

        public static void Reset(ConfigEntry entry)
        {
            if (entry == null) return;
            entry.Reset(Data);
            Save();
        }

        /// <summary>
        /// Resets every matching entry before a single Save, so the file is written once per
        /// category.
        /// </summary>
        public static void ResetCategory(string categoryId)
        {
            foreach (var entry in ConfigCatalog.InCategory(categoryId, Data)) entry.Reset(Data);
            Save();
        }

        public static void ResetSection(string sectionId)
        {
            foreach (var entry in ConfigCatalog.StoredInSection(Data, sectionId)) entry.Reset(Data);
            Save();
        }

        public static void Save() { store.Save(Data); }
    }
}
