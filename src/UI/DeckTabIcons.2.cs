using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Which game sprite backs each tab of the card-deck widget: cards as the peasant unit,
    /// items as the potion seller, and the route and levels as the legacy faction banner.
    ///
    /// Each getter returns a sprite loader - Action&lt;Action&lt;Sprite&gt;&gt; - built by
    /// TimelineIcons. These stay as named factories so the per-tab choice of sprite can be
    /// changed in one place without the widget knowing where they come from.
    /// </summary>
    public static class DeckTabIcons
    {
        public const String ItemsUnitName = "POTIONSELLER";

        /// <summary>The cards tab shows the peasant unit.</summary>
        public static Action<Action<Sprite>> Cards() => TimelineIcons.UnitLoader("PEASANT");

        /// <summary>The items tab shows the potion seller unit.</summary>
        public static Action<Action<Sprite>> Items() => TimelineIcons.UnitLoader(ItemsUnitName);

        /// <summary>The route tab shows the legacy faction banner.</summary>
        public static Action<Action<Sprite>> Route() => TimelineIcons.FactionLoader("FACTION_LEGACY");

        /// <summary>The levels tab shows the legacy faction banner.</summary>
        public static Action<Action<Sprite>> Levels() => TimelineIcons.FactionLoader("FACTION_LEGACY");
    }
}
