using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike {
/// <summary>Every card, bonus, level and item the player has ever held is remembered across runs
/// in a single profile file and shown in the collection tab even when it is not in the current run.</summary>
public static class CollectionStore {
    private static CollectionData data;

    public static string SavePath {
        get { return Path.Combine(SessionStore.SaveDirectory, "collection.json"); }
    }

    public static string PreviousPath {
        get { return Path.Combine(SessionStore.SaveDirectory, "collection.prev.json"); }
    }

    public static CollectionData Data {
        get {
            if (data == null) data = Load();
            return data;
        }
    }

    public static bool HasUnit(string unitId) {
        return !string.IsNullOrEmpty(unitId) && Data.Units.Contains(unitId);
    }

    public static bool HasBonus(string bonusId) {
        return !string.IsNullOrEmpty(bonusId) && Data.Bonuses.Contains(bonusId);
    }

    public static bool HasLevel(string levelId) {
        return !string.IsNullOrEmpty(levelId) && Data.Levels.Contains(levelId);
    }

    public static bool HasItem(string itemId) {
        return !string.IsNullOrEmpty(itemId) && Data.Items.Contains(itemId);
    }

    public static void RecordUnit(string unitId) {
        Record(Data.Units, unitId);
    }

    public static void RecordBonus(string bonusId) {
        Record(Data.Bonuses, bonusId);
    }

    public static void RecordLevel(string levelId) {
        Record(Data.Levels, levelId);
    }

    public static void RecordItem(string itemId) {
        Record(Data.Items, itemId);
    }

    public static int Wins {
        get { return Mathf.Max(0, Data.Wins); }
    }

    public static int CrownUnlocked {
        get { return Mathf.Max(0, Data.CrownUnlocked); }
    }

    /// <summary>The Crown level NEW runs start on (menu-selected, saved here so it survives
    /// restarts). Clamped to what is unlocked, so a save edited to an out-of-range level can never
    /// leave the fresh run unable to start.</summary>
    public static int CrownLevel {
        get { return Mathf.Clamp(Data.CrownLevel, 0, CrownUnlocked); }
    }

    /// <summary>A campaign was won at this crown level: count the win and open the NEXT level.</summary>
    public static void RecordWin(int crownLevel) {
        Data.Wins = Wins + 1;
        Data.CrownUnlocked = Mathf.Max(CrownUnlocked, Mathf.Max(0, crownLevel) + 1);
        Save();
    }

    /// <summary>Debug override from the menu editor (null leaves that value untouched).</summary>
    public static void SetWins(int? wins, int? unlocked) {
        if (wins.HasValue) Data.Wins = Mathf.Max(0, wins.Value);
        if (unlocked.HasValue) Data.CrownUnlocked = Mathf.Max(0, unlocked.Value);
        Data.CrownLevel = Mathf.Clamp(Data.CrownLevel, 0, CrownUnlocked);
        Save();
    }

    /// <summary>The menu's crown stepper: clamp to 0..CrownUnlocked and persist. Returns the
    /// clamped value so the menu redraws what was actually stored.</summary>
    public static int SetCrownLevel(int level) {
        Data.CrownLevel = Mathf.Clamp(level, 0, CrownUnlocked);
        Save();
        return Data.CrownLevel;
    }

    private static void Record(List<string> list, string id) {
        if (string.IsNullOrEmpty(id) || list.Contains(id)) return;
        list.Add(id);
        Save();
    }

    /// <summary>Any broken collection file is quarantined (it would otherwise wipe every
    /// unit/bonus/level/item the player has ever unlocked), then the previous save is tried.</summary>
    private static CollectionData Load() {
        if (!File.Exists(SavePath)) return new CollectionData();
        string why;
        CollectionData loaded = TryLoad(SavePath, out why);
        if (loaded != null) return loaded;

        Log.Warn("collection.json unreadable (" + why + "); quarantining it.");
        string kept = SaveIO.Quarantine(SavePath, "collection");
        if (kept != null) Log.Warn("Unreadable collection kept at " + kept);

        // Every save keeps the previous file at .prev (SaveIO.WriteAtomic), so the
        // player loses what one run unlocked rather than the whole collection.
        if (File.Exists(PreviousPath)) {
            string whyPrev;
            loaded = TryLoad(PreviousPath, out whyPrev);
            if (loaded != null) {
                Log.Warn("Collection restored from collection.prev.json (the last save before the unreadable one).");
                try { SaveIO.WriteAtomic(SavePath, JsonConvert.SerializeObject(loaded, Formatting.Indented), PreviousPath); }
                catch (Exception ex) { Log.Error("Failed to re-create collection.json: " + ex.Message); }
                return loaded;
            }
            Log.Warn("collection.prev.json unreadable too (" + whyPrev + "); quarantining it and starting empty.");
            SaveIO.Quarantine(PreviousPath, "collection.prev");
        }
        return new CollectionData();
    }

    /// <summary>Parses one candidate file; returns null (with the reason) when it is unreadable, or
    /// was saved by a NEWER mod build than this one understands.</summary>
    private static CollectionData TryLoad(string path, out string why) {
        why = null;
        try {
            JObject obj = JObject.Parse(File.ReadAllText(path));
            JToken version = obj["Version"];
            int fileVersion = version != null ? version.Value<int>() : 0;
            if (fileVersion > 1) {
                why = "saved by a newer Roguelike Mode (format " + fileVersion + ", this build reads " + 1 + ")";
                return null;
            }
            CollectionData loaded = obj.ToObject<CollectionData>();
            if (loaded == null) { why = "empty"; return null; }
            if (loaded.Units == null) loaded.Units = new List<string>();
            if (loaded.Bonuses == null) loaded.Bonuses = new List<string>();
            if (loaded.Levels == null) loaded.Levels = new List<string>();
            if (loaded.Items == null) loaded.Items = new List<string>();
            loaded.Version = 1;
            return loaded;
        } catch (Exception ex) {
            why = ex.Message;
            return null;
        }
    }

    public static void Save() {
        try { SaveIO.WriteAtomic(SavePath, JsonConvert.SerializeObject(Data, Formatting.Indented), PreviousPath); }
        catch (Exception ex) { Log.Error("Failed to save collection: " + ex.Message); }
    }
}
}
