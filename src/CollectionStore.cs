/*
 * Keeps the player's collection and crown progress in one CollectionData, loaded on first use and
 * read and written through a JsonStore. The Record helpers add an id once and only mark the store
 * dirty, leaving the write to SaveIfDirty or Save, while RecordWin and SetCrownLevel save at once.
 * The progress methods compare the collection against the current catalogs and rosters. The crown
 * properties clamp the stored values, so a hand-edited file can't put the crown level above the
 * unlocked level, or either of them outside 0 to MaxCrownLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// The shape of the collection file: every list holds id strings, and levels are stored in the
    /// "modID:id" form that LevelsProgress looks them up by.
    /// </summary>
    [Serializable]
    public class CollectionData
    {
        public const int CurrentVersion = 1;
        public int Version = CurrentVersion;
        public List<string> Units = new List<string>();
        public List<string> Bonuses = new List<string>();
        public List<string> Levels = new List<string>();
        public List<string> Items = new List<string>();
        public List<string> Modifiers = new List<string>();
        /// <summary>
        /// Ids of the units the player had when a run was won.
        /// </summary>
        public List<string> WinningUnits = new List<string>();
        /// <summary>Total runs won; the prestige counter for pushing the crown.</summary>
        public int Wins;
        /// <summary>Highest crown level the player may face; raised by a win.</summary>
        public int CrownUnlocked;
        /// <summary>Crown level the next run faces, chosen from 0 to <see cref="CrownUnlocked"/>.</summary>
        public int CrownLevel;

        /// <summary>
        /// Replaces any list the loaded file left null, such as a field absent from the file, so
        /// callers can use every list without null checks. It also stamps the current version.
        /// </summary>
        public void Normalize()
        {
            if (Units == null) { Units = new List<string>(); }
            if (Bonuses == null) { Bonuses = new List<string>(); }
            if (Levels == null) { Levels = new List<string>(); }
            if (Items == null) { Items = new List<string>(); }
            if (Modifiers == null) { Modifiers = new List<string>(); }
            if (WinningUnits == null) { WinningUnits = new List<string>(); }
            Version = CurrentVersion;
        }
    }

    /// <summary>
    /// Persists collected cards, items, levels and crown progress across sessions in a JSON file.
    /// A file that doesn't load gives an empty collection.
    /// </summary>
    public static class CollectionStore
    {
        /// <summary>The highest level the crown can climb to.</summary>
        public const int MaxCrownLevel = 50;
        private static CollectionData data;
        /// <summary>
        /// Reads and writes the collection JSON; its normalize hook runs Normalize on each loaded
        /// copy.
        /// </summary>
        private static readonly JsonStore<CollectionData> store = new JsonStore<CollectionData>(
            "collection", "Collection", "starting empty", CollectionData.CurrentVersion,
            normalize: d => { d.Normalize(); return null; }, headerLine: null);

        public static string SavePath => store.SavePath;

        public static CollectionData Data
        {
            get
            {
                if (data == null)
                {
                    // Loaded on first access only. When the store returns nothing, a fresh empty
                    // collection is used, and the result is kept in memory from then on.
                    data = store.Load() ?? new CollectionData();
                }

                return data;
            }
        }

        /// <summary>
        /// A null or empty id is never owned; otherwise each Has method is a plain list scan.
        /// </summary>
        public static bool HasUnit(string unitId) =>
            !string.IsNullOrEmpty(unitId) && Data.Units.Contains(unitId);

        public static bool HasBonus(string bonusId) =>
            !string.IsNullOrEmpty(bonusId) && Data.Bonuses.Contains(bonusId);

        public static bool HasLevel(string levelId) =>
            !string.IsNullOrEmpty(levelId) && Data.Levels.Contains(levelId);

        public static bool HasItem(string itemId) =>
            !string.IsNullOrEmpty(itemId) && Data.Items.Contains(itemId);

        public static bool HasModifier(string modifierId) =>
            !string.IsNullOrEmpty(modifierId) && Data.Modifiers.Contains(modifierId);

        public static bool HasWinningUnit(string unitId)
        {
            if (string.IsNullOrEmpty(unitId))
            {
                return false;
            }
            return Data.WinningUnits.Contains(unitId);
        }

        public static void RecordUnit(string unitId) => Record(Data.Units, unitId);
        public static void RecordBonus(string bonusId) => Record(Data.Bonuses, bonusId);
        public static void RecordLevel(string levelId) => Record(Data.Levels, levelId);
        public static void RecordItem(string itemId) => Record(Data.Items, itemId);
        public static void RecordModifier(string modifierId) => Record(Data.Modifiers, modifierId);

        /// <summary>
        /// On a run win, remember which units the player had. Ids are unit guid strings
        /// (the same form the rest of the collection store uses).
        /// </summary>
        public static void RecordWinningUnits(IEnumerable<string> unitIds)
        {
            if (unitIds == null)
            {
                return;
            }

            foreach (var id in unitIds)
            {
                Record(Data.WinningUnits, id);
            }
        }

        /// <summary>
        /// How much of one collection the player owns, for the menu's progress readout.
        /// </summary>
        public struct Progress
        {
            public int Collected;
            public int Total;

            /// <summary>
            /// Integer division truncates, so 7 of 9 gives 77, and an empty catalog reads 0 instead
            /// of dividing by zero.
            /// </summary>
            public int Percent => Total <= 0 ? 0 : Collected * 100 / Total;
        }

        /// <summary>
        /// Units, faction bonuses and enemy modifiers together. Units count over the union of every
        /// playable faction's roster.
        /// </summary>
        public static Progress CardsProgress()
        {
            // A set, so a unit listed by several factions counts once in both the total and the
            // collected count.
            var units = new HashSet<string>();
            foreach (var faction in FactionLookup.PlayableFactions())
            {
                units.UnionWith(FactionLookup.RosterUnitIds(faction));
            }

            var bonuses = FactionBonusCatalog.All;
            var modifiers = EnemyModifiers.All;
            // Collected is tallied over the current rosters and catalogs, so recorded ids that no
            // longer appear in any of them don't count.
            int collected = units.Count(HasUnit) + bonuses.Count(d => HasBonus(d.Id))
                + modifiers.Count(d => HasModifier(d.Id));
            return new Progress { Collected = collected, Total = units.Count + bonuses.Count + modifiers.Count };
        }

        public static Progress ItemsProgress()
        {
            var all = ItemCatalog.All;
            return new Progress { Collected = all.Count(d => HasItem(d.Id)), Total = all.Count };
        }

        public static Progress LevelsProgress()
        {
            var pool = LevelPool.RankedLevels();
            // A level without an entity is in the total but can never be counted as collected.
            int collected = pool.Count(e =>
                e.Level != null && e.Level.Entity != null && HasLevel(CardPools.IdToString(e.Level.Entity.GUID)));
            return new Progress { Collected = collected, Total = pool.Count };
        }

        /// <summary>How many runs the player has won.</summary>
        public static int Wins => Mathf.Max(0, Data.Wins);

        /// <summary>Highest crown level the player may face.</summary>
        public static int CrownUnlocked => Mathf.Clamp(Data.CrownUnlocked, 0, MaxCrownLevel);

        /// <summary>The crown level the menu currently offers.</summary>
        public static int CrownLevel => Mathf.Clamp(Data.CrownLevel, 0, CrownUnlocked);

        /// <summary>The crown level's name; the cap reads "MAX" rather than a number.</summary>
        public static string CrownLabel(int level) => level >= MaxCrownLevel ? "MAX" : level.ToString();

        /// <summary>
        /// Counts a win and lifts the crown one step, so the toughest run you've beaten opens the
        /// next one. The crown only climbs to the cap, so this can't push it past
        /// <see cref="MaxCrownLevel"/>.
        /// </summary>
        public static void RecordWin(int crownLevel)
        {
            // Builds on the clamped Wins, so a negative stored count restarts at 1.
            Data.Wins = Wins + 1;
            // The unlock becomes one above the beaten level, never lower than before and never
            // above the cap. Beating 3 with 2 unlocked gives 4, beating 3 with 10 unlocked keeps
            // 10, and beating 50 stays at 50.
            Data.CrownUnlocked = Mathf.Min(MaxCrownLevel, Mathf.Max(CrownUnlocked, Mathf.Max(0, crownLevel) + 1));
            // Saved straight away instead of only being marked dirty.
            Save();
        }

        /// <summary>Sets the crown the next run faces, clamped to the levels the player has unlocked.</summary>
        public static int SetCrownLevel(int level)
        {
            // A request above the unlocked level lands on the highest unlocked level. The stored
            // value is returned so the menu can show what actually took effect.
            Data.CrownLevel = Mathf.Clamp(level, 0, CrownUnlocked);
            Save();
            return Data.CrownLevel;
        }

        private static void Record(List<string> list, string id)
        {
            // A null, empty or already-present id leaves both the list and the dirty flag alone,
            // so recording the same card twice is harmless.
            if (string.IsNullOrEmpty(id) || list.Contains(id))
            {
                return;
            }

            list.Add(id);
            // Only marks the store dirty; nothing reaches disk until SaveIfDirty or Save runs.
            store.MarkDirty();
        }

        /// <summary>
        /// Passes the cached field without going through Data, so it never triggers a load.
        /// </summary>
        public static void SaveIfDirty() => store.SaveIfDirty(data);
        /// <summary>
        /// Goes through Data, loading the file first if nothing has been loaded yet.
        /// </summary>
        public static void Save() => store.Save(Data);
    }
}
