/*
 * Turns game units and factions into icon loaders for the run timeline and menus. FactionLoader
 * and UnitLoader look up an entry in the Landfall content database, wrap its asynchronous icon
 * fetch in a loader, and cache that loader under a prefixed key together with the object it came
 * from. A cached loader is handed back only while that owner still exists; after the owner is
 * destroyed, the next request searches the database again. The chest, coin and circle sprites are
 * passed through from other classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public static class TimelineIcons
    {
        public const string BattleFactionName = "FACTION_MEDIEVAL";
        public const string LevelFactionName = "FACTION_LEGACY";
        public const string UnitSelectUnitName = "PEASANT";
        public const string CirclePngName = "circle.png";

        private static readonly CachedPngSprite circle = new CachedPngSprite(CirclePngName, null, "timeline discs are plain squares");

        /// <summary>
        /// Keys are "F:" or "U:" plus the searched text, so a faction and a unit searched by the
        /// same text keep separate entries.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<object, Action<Action<UnityEngine.Sprite>>>> loaders =
            new Dictionary<string, KeyValuePair<object, Action<Action<UnityEngine.Sprite>>>>();
        private static Action<Action<UnityEngine.Sprite>> CachedLoader(string key)
        {
            KeyValuePair<object, Action<Action<UnityEngine.Sprite>>> cached;
            if (!loaders.TryGetValue(key, out cached))
            {
                return null;
            }
            UnityEngine.Object asObject = cached.Key as UnityEngine.Object;
            // Unity's overloaded == reports a destroyed UnityEngine.Object as null even though the
            // reference is still set, so such an entry is removed and a fresh lookup takes its
            // place.
            if (cached.Key == null || (object)asObject != null && asObject == null)
            {
                loaders.Remove(key);
                return null;
            }
            return cached.Value;
        }

        private static Action<Action<UnityEngine.Sprite>> Remember(
            string key, object owner, Action<Action<UnityEngine.Sprite>> loader)
        {
            loaders[key] = new KeyValuePair<object, Action<Action<UnityEngine.Sprite>>>(owner, loader);
            return loader;
        }

        public static Action<Action<UnityEngine.Sprite>> FactionLoader(string entityName)
        {
            string key = "F:" + entityName;
            Action<Action<UnityEngine.Sprite>> cached = CachedLoader(key);
            if (cached != null)
            {
                return cached;
            }
            try
            {
                LandfallContentDatabase database = LandfallDb();
                if (database == null)
                {
                    return null;
                }
                // Faction names must match exactly, including case.
                Faction match = database.GetFactions().FirstOrDefault(
                    f => f != null && f.Entity != null && f.Entity.Name == entityName);
                if (match == null)
                {
                    return null;
                }
                // The loader captures match and asks the entity for its icon on every call, and
                // the sprite arrives through the callback rather than as a return value.
                return Remember(key, match, delegate (Action<UnityEngine.Sprite> cb)
                {
                    match.Entity.GetSpriteIconAsync(delegate (UnityEngine.Sprite sprite) { cb(sprite); });
                });
            }
            catch (Exception e)
            {
                // Any failure during the search is logged and returns null, the same as no match,
                // and nothing is cached.
                Log.Warn("The " + entityName + " icon could not be loaded (" + e.Message + ").");
                return null;
            }
        }

        public static Action<Action<UnityEngine.Sprite>> UnitLoader(string nameContains)
        {
            string key = "U:" + nameContains;
            Action<Action<UnityEngine.Sprite>> cached = CachedLoader(key);
            if (cached != null)
            {
                return cached;
            }
            try
            {
                LandfallContentDatabase database = LandfallDb();
                if (database == null)
                {
                    return null;
                }
                // Unlike faction names, unit names match case-insensitively and by containment.
                string wanted = nameContains.ToUpperInvariant();
                // Sorting by name length first means the shortest name containing the text wins,
                // so an exact name is chosen over longer names that merely include it.
                UnitBlueprint match = database.GetUnitBlueprints()
                    .Where(u => u != null && u.Entity != null && !string.IsNullOrEmpty(u.Entity.Name))
                    .OrderBy(u => u.Entity.Name.Length)
                    .FirstOrDefault(u => u.Entity.Name.ToUpperInvariant().Contains(wanted));
                if (match == null)
                {
                    return null;
                }
                return Remember(key, match, delegate (Action<UnityEngine.Sprite> cb)
                {
                    match.Entity.GetSpriteIconAsync(delegate (UnityEngine.Sprite sprite) { cb(sprite); });
                });
            }
            catch (Exception e)
            {
                Log.Warn("The " + nameContains + " unit icon could not be loaded (" + e.Message + ").");
                return null;
            }
        }

        private static LandfallContentDatabase LandfallDb()
        {
            ContentDatabase database = ContentDatabase.Instance();
            // This is null when ContentDatabase.Instance() returns null, and both loaders then
            // return null too.
            return database == null ? null : database.LandfallContentDatabase;
        }

        public static UnityEngine.Sprite Chest => ChestIcons.Chest;
        public static UnityEngine.Sprite Coin => CoinHud.CoinSprite;
        public static UnityEngine.Sprite Circle => circle.Get();
    }
}
