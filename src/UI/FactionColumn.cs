/*
 * Builds the side column of faction buttons used to pick a faction, and keeps a card grid's left
 * edge beside it. Entries come either from playable factions in index order or from catalog ids
 * with their own icon loaders. Create passes them as base items to the shared column builder,
 * together with this column's button size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class FactionColumn : IconColumn
    {
        private const float SizeFrac = 0.9f;

        /// <summary>
        /// Hides the base column's ButtonSize, so the value passed to Build is this column's size.
        /// </summary>
        public new const float ButtonSize = 57.6f;

        public static FactionColumn Create(Transform parent, float left, float top, float bottom, IList<Entry> entries, Action<string> onSelect)
        {
            List<Item> items = new List<Item>();
            foreach (Entry entry in entries)
            {
                // Entries are copied one by one because a list of Entry can't be passed as a list
                // of Item.
                items.Add(entry);
            }
            return Build<FactionColumn>(parent, "FactionColumn", "Faction_", left, top, bottom, ButtonSize, items, onSelect);
        }

        public void BindGrid(CardGrid grid)
        {
            FactionColumn column = this;
            // On each layout, the grid's left edge moves to the column's content edge, or to the
            // chrome's content edge when the column is empty; the bottom offset stays at 40.
            OnLayout = width =>
            {
                if (grid == null || column == null)
                {
                    return;
                }
                float left = column.Count > 0 ? column.ContentLeft : TabbedChrome.ContentLeft;
                grid.Panel.offsetMin = new Vector2(left, 40f);
            };
        }

        public class Entry : Item
        {
            public Faction Faction;

            public static Entry ForFaction(Faction faction)
            {
                // A faction with no id yields null, and AllPlayable skips it.
                string id = FactionLookup.IdOf(faction);
                if (id == null)
                {
                    return null;
                }
                Color fill = faction.m_FactionColor;
                // The fill is opaque whatever alpha the faction color has.
                fill.a = 1f;
                return new Entry
                {
                    Id = id,
                    Faction = faction,
                    FillColor = fill,
                    SelectedIconColor = IdleIconColor,
                    Label = CardGrid.SafeLocalize(faction.Entity.Name),
                    ObjectName = faction.Entity.Name,
                    IconLoader = callback =>
                    {
                        // The icon arrives asynchronously, and the column's callback runs when the
                        // sprite loads.
                        faction.Entity.GetSpriteIconAsync(sprite => callback(sprite));
                    },
                };
            }

            public static List<Entry> AllPlayable()
            {
                List<Entry> entries = new List<Entry>();
                foreach (Faction faction in FactionLookup.PlayableFactions().OrderBy(f => f.index))
                {
                    Entry entry = ForFaction(faction);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }
                return entries;
            }

            /// <summary>
            /// Catalog entries carry no faction and no fill color, and the caption serves as both
            /// label and object name.
            /// </summary>
            public static Entry Catalog(string id, Action<Action<Sprite>> iconLoader, string caption)
            {
                return new Entry
                {
                    Id = id,
                    IconLoader = iconLoader,
                    Label = caption,
                    ObjectName = caption,
                };
            }
        }
    }
}
