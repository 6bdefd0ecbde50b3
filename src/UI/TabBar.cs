/*
 * Turns a list of tabs into a 64 px icon column through IconColumn's generic Build, which receives
 * the parent, the margins and the object names; the tab ids go back through onSelect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Category tabs: icon buttons in a column with the given left, top and bottom margins.
    // Tapping one picks which category of content shows.
    public class TabBar : IconColumn
    {
        /// <summary>
        /// TabbedChrome also uses this size for the title icon, the content inset and header button
        /// spacing.
        /// </summary>
        public const float ButtonSize = 64f;

        public class Tab : IconColumn.Item { }

        public static TabBar Create(Transform parent, float left, float top, float bottom,
            IList<Tab> tabs, Action<string> onSelect)
        {
            var items = new List<IconColumn.Item>();
            // Copied because an IList<Tab> can't be passed as an IList<IconColumn.Item>.
            foreach (var t in tabs) items.Add(t);
            return Build<TabBar>(parent, "TabBar", "Tab_", left, top, bottom, ButtonSize,
                items, onSelect);
        }
    }
}
