/*
 * Holds the per-run tuning that a session saves with itself, and the storage of that session.
 * FromConfig snapshots the live configuration into a fresh RunTuning. Each catalog entry writes
 * its own fields, and then the faction and item rarity maps are copied in. Of gives callers the
 * session's copy or the shared Default. SessionStore wraps a JsonStore for the session file,
 * passing Normalize and Migrate as its hooks. Archive copies the current file into a timestamped
 * archive and then trims old copies.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Every field has an initializer, so a fresh instance and Default both carry the built-in
    /// values, except the rarity maps, which stay null until FromConfig fills them. The enemy
    /// modifier chance is read and written under the JSON key GoldenEnemyChance, not under its
    /// field name.
    /// </summary>
    [Serializable]
    public class RunTuning
    {
        // The fallback for code paths that run without a session.
        public static readonly RunTuning Default = new RunTuning();

        // Missing keys keep their built-in value.
        [JsonProperty("GoldenEnemyChance")]
        public float EnemyModifierChance = 0.05f;

        public float CardSellValue;

        /// <summary>Each faction's spawn weight, by id. A missing id takes the caller's fallback.</summary>
        public Dictionary<string, float> FactionRarity;

        /// <summary>Each item's offer weight, by id. A missing id offers at weight 1.</summary>
        public Dictionary<string, float> ItemRarity;

        /// <summary>The session's tuning, or <see cref="Default"/> when there is none.</summary>
        public static RunTuning Of(RoguelikeSession s)
        {
            // With no session, or a session loaded without tuning, the result is the one shared
            // Default instance, so any change to the returned object reaches every sessionless
            // caller.
            if (s == null || s.Tuning == null)
                return Default;
            return s.Tuning;
        }

        /// <summary>A snapshot of the current configuration, rarities included.</summary>
        public static RunTuning FromConfig()
        {
            var tuning = new RunTuning
            {
                FactionRarity = new Dictionary<string, float>(),
                ItemRarity = new Dictionary<string, float>()
            };
            ConfigData data = ConfigStore.Data;
            // Each entry copies its own value from the config data into the snapshot, in catalog
            // order.
            foreach (ConfigEntry entry in ConfigCatalog.All)
                entry.Snapshot(data, tuning);
            // Rarities are copied pair by pair into maps created just above, so the snapshot holds
            // its own maps and does not share the config's.
            foreach (KeyValuePair<string, float> pair in ConfigStore.FactionRarities)
                tuning.FactionRarity[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, float> pair in ConfigStore.ItemRarities)
                tuning.ItemRarity[pair.Key] = pair.Value;
            return tuning;
        }

        /// <summary>
        /// Delegates to StoredMap.Get with the caller's fallback. ItemRarityOf below fixes its
        /// fallback at 1, so an item missing from the map is still offered.
        /// </summary>
        public float FactionRarityOf(string factionId, float fallback)
            => StoredMap.Get<float>(FactionRarity, factionId, fallback);

        public float ItemRarityOf(string itemId)
            => StoredMap.Get<float>(ItemRarity, itemId, 1f);

        public int ForfeitBonus = 20;
        public int LevelRewardMinimum = 50;
        public float LevelRewardValue = 0.15f;

        // Gold charged by each shop refresh, and how much one more costs than the last.
        public int RefreshBaseCost = 10;
        public int RefreshCostScaling = 10;
        public int BaseOptions = 3;
        public int MaxOptions = 6;
        /// <summary>
        /// The countdown and decay defaults come from TimeBonusTimer's constants, and the shop
        /// knobs below come from Shop's, so a fresh tuning and those classes start from one value.
        /// </summary>
        public int TimeBonusCountdown = TimeBonusTimer.DefaultTimeBonusCountdown;
        public float TimeBonusDecreaseRate = TimeBonusTimer.DefaultTimeBonusDecreaseRate;

        // What a shop sells for.
        public int ShopItemCost = 100;
        public float ShopItemRatio = Shop.DefaultShopItemRatio;
        public float GoldenItemChance = Shop.DefaultGoldenItemChance;
        public float ShopUnitCost = Shop.DefaultShopUnitCost;
        public int MinimumSellValue = 10;
        public int MinimumGoldGain = 1;

        public int GoldenEnemyReward = 10;
        public float EnemyHealth = 1f;
        public float EnemyDamage = 1f;
    }

    public static class SessionStore
    {
        /// <summary>How many archived sessions are kept.</summary>
        public const int ArchivesKept = 20;

        /// <summary>
        /// The 4 matches the Version that Normalize stamps onto every session it accepts, and
        /// Normalize and Migrate are handed to the store as its hooks.
        /// </summary>
        static readonly JsonStore<RoguelikeSession> store = new JsonStore<RoguelikeSession>(
            "session", "Run", "starting without a run", 4, Normalize, Migrate);

        public static string SavePath
            => store.SavePath;

        public static string ArchiveDirectory
            => System.IO.Path.Combine(SaveIO.SaveDirectory, "archive");

        public static void Save(RoguelikeSession session)
            => store.Save(session);

        public static RoguelikeSession Load()
            => store.Load();

        /// <summary>
        /// Keeps a timestamped copy of the session file in the archive directory. Null when there is nothing to keep or the copy fails.
        /// </summary>
        public static string Archive(string reason)
        {
            try
            {
                if (!System.IO.File.Exists(SavePath))
                    return null;
                System.IO.Directory.CreateDirectory(ArchiveDirectory);
                // The timestamp has one-second resolution and uses the invariant culture. Two
                // archives made within the same second share a name, and the copy below overwrites
                // the earlier one.
                string path = System.IO.Path.Combine(ArchiveDirectory, "session." +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
                System.IO.File.Copy(SavePath, path, true);
                Log.Debug("Session archived (" + reason + "): " + path);
                // Trims files matching session.*.json down to ArchivesKept, and only after the new
                // copy has been written.
                SaveIO.Prune(ArchiveDirectory, "session.*.json", ArchivesKept);
                return path;
            }
            catch (Exception e)
            {
                // Any exception, from the existence check through pruning, is logged and becomes a
                // null result, so callers never see it. A prune failure also returns null even
                // though the copy was made.
                Log.Error("Failed to archive session: " + e.Message);
                return null;
            }
        }

        // A session with no events is not a run.
        static string Normalize(RoguelikeSession session)
        {
            // Returns a reason string to reject a session and null to accept it. A null or empty
            // event list is rejected before anything is changed.
            if (session.Events == null || session.Events.Count == 0)
                return "no events";
            session.Version = 4;
            // A save without tuning gets the built-in values, not the current config.
            session.Tuning ??= new RunTuning();
            // A NextEventId of zero is taken to mean the events were never numbered, so they are
            // numbered here once.
            if (session.NextEventId == 0)
                session.NumberEvents();
            return null;
        }

        /// <summary>
        /// This hook returns true only for a save recorded at version 4, and false for every other
        /// version.
        /// </summary>
        static bool Migrate(JObject save, int fromVersion)
            => fromVersion == 4;
    }
}
