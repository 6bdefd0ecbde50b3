using System;
using System.Linq;
using Landfall.TABS;
using DM;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Timeline icon sprite sources: faction and unit icons from the content database,
    /// the chest and coin sprites, and the circle frame PNG loaded from disk.
    /// </summary>
    public static class TimelineIcons
    {
        public const string BattleFactionName = "FACTION_MEDIEVAL";
        public const string LevelFactionName = "FACTION_LEGACY";
        public const string UnitSelectUnitName = "PEASANT";
        public const string CirclePngName = "circle.png";

        /// <summary>A faction's icon loader, looked up by entity name: invoke it with a
        /// callback and the faction icon arrives via GetSpriteIconAsync. Null when the
        /// faction can't be found.</summary>
        public static Action<Action<Sprite>> FactionLoader(string entityName)
        {
            Faction faction = ContentDatabase.Instance().LandfallContentDatabase.GetFactions()
                .FirstOrDefault(f => f != null && f.Entity != null && f.Entity.Name == entityName);
            if (faction == null) return null;
            return delegate(Action<Sprite> cb)
            {
                faction.Entity.GetSpriteIconAsync(delegate(Sprite sprite) { cb(sprite); });
            };
        }

        /// <summary>A unit's icon loader, matched loosely against its internal name, with
        /// the shortest matching name winning.</summary>
        public static Action<Action<Sprite>> UnitLoader(string nameContains)
        {
            string wanted = nameContains.ToUpperInvariant();
            UnitBlueprint unit = ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprints()
                .Where(u => u != null && u.Entity != null && !string.IsNullOrEmpty(u.Entity.Name))
                .OrderBy(u => u.Entity.Name.Length)
                .FirstOrDefault(u => u.Entity.Name.ToUpperInvariant().Contains(wanted));
            if (unit == null) return null;
            return delegate(Action<Sprite> cb)
            {
                unit.Entity.GetSpriteIconAsync(delegate(Sprite sprite) { cb(sprite); });
            };
        }

        /// <summary>The end-of-run node sprite (same source battle chests use).</summary>
        public static Sprite Chest { get { return BattleTimerHud.GetChestSprite(); } }

        /// <summary>The coin sprite for gold nodes, taken from CoinHud.</summary>
        public static Sprite Coin { get { return CoinHud.CoinSprite; } }

        private static Sprite circle;
        private static bool circleTried;

        /// <summary>The circle frame sprite, loaded once from the file beside the DLL.</summary>
        public static Sprite Circle
        {
            get
            {
                if (circleTried) return circle;
                circleTried = true;
                circle = UiFactory.LoadPngSprite(CirclePngName);
                if (circle == null) Log.Warn("Assets\\Sprites\\circle.png missing next to the mod DLL (reinstall the mod); timeline discs are plain squares.");
                return circle;
            }
        }
    }
}
