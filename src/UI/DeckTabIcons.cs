/*
 * Picks the deck tab icons from game content rather than image files: cards use the unit matching
 * UnitSelectUnitName, items use the unit matching ItemsUnitName, and the route tab uses the
 * faction named LevelFactionName. Each loader is null when TimelineIcons finds no match.
 */
using System;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public static class DeckTabIcons
    {
        public const string ItemsUnitName = "POTIONSELLER";

        public static Action<Action<UnityEngine.Sprite>> Cards()
        {
            return TimelineIcons.UnitLoader(TimelineIcons.UnitSelectUnitName);
        }

        public static Action<Action<UnityEngine.Sprite>> Items()
        {
            return TimelineIcons.UnitLoader(ItemsUnitName);
        }

        public static Action<Action<UnityEngine.Sprite>> Route()
        {
            return TimelineIcons.FactionLoader(TimelineIcons.LevelFactionName);
        }
    }
}
