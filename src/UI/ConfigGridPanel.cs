/*
 * Edits starting item, unit and bonus counts as a card grid. The constructor creates a hidden
 * CardGrid and a hidden faction column on the same parent and binds the column to the grid. Show
 * records the category, toggles both, and fills the grid with one ConfigRow per card; each row
 * holds its config entry, its ids and the shared edited callback. When the grid builds a cell,
 * OnCellBuilt adds the quantity widget and refreshes the row, and when it destroys one,
 * OnCellDestroying removes the widget. A faction change clears the grid and rebuilds it for that
 * faction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Landfall.TABS;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Grid of cards for the starting items, units and bonuses, each with a
    /// [-] [typed] [+] quantity widget. Units and bonuses add a faction column
    /// that picks which roster the grid draws.
    /// </summary>
    internal sealed class ConfigGridPanel
    {
        private const float QtyHeight = 40f;
        private const float QtyGap = 8f;
        private const float QtyButtonSize = 40f;
        private const float QtyButtonGap = 6f;
        private const float QtyFontSize = 24f;
        private const int QtyCharacterLimit = 2;
        private const float QtyCornerRadius = 10f;
        private const string QtyWidgetName = "Qty";

        private readonly CardGrid grid;
        private readonly FactionColumn factionColumn;
        private readonly Action edited;
        /// <summary>
        /// Holds one entry per built card, in the order added; only Clear empties it.
        /// </summary>
        private readonly List<ConfigRow> rows = new List<ConfigRow>();

        internal List<ConfigRow> Rows { get { return rows; } }

        private string category;
        /// <summary>
        /// Kept across Show calls, so going back to units or bonuses reopens the last faction
        /// chosen.
        /// </summary>
        private string selectedFactionId;

        internal ConfigGridPanel(Transform parent, Action edited)
        {
            this.edited = edited;
            grid = CardGrid.Create(parent, "ConfigGrid", TabbedChrome.PanelColor);
            grid.Panel.offsetMin = TabbedChrome.ContentOffsetMin;
            grid.Panel.offsetMax = TabbedChrome.ContentOffsetMax;
            // Reserves a QtyHeight strip, with QtyGap spacing, under each card for the quantity
            // widget.
            grid.FooterHeight = QtyHeight;
            grid.FooterGap = QtyGap;
            // Cells are tagged with their ConfigRow, and both callbacks ignore cells whose tag is
            // not a ConfigRow.
            grid.CellBuilt = OnCellBuilt;
            grid.CellDestroying = OnCellDestroying;
            // The grid and the column both start hidden; Show turns on the ones the category
            // needs.
            grid.Panel.gameObject.SetActive(false);

            factionColumn = FactionColumn.Create(parent, TabbedChrome.ContentLeft,
                120f, 40f, FactionColumn.Entry.AllPlayable(),
                OnFactionSelected);
            factionColumn.BindGrid(grid);
            factionColumn.gameObject.SetActive(false);
        }

        /// <summary>The three starting categories shown as a grid.</summary>
        internal static bool ShowsGrid(string categoryId)
        {
            return categoryId == "starting_items"
                || categoryId == "starting_units"
                || categoryId == "starting_bonuses";
        }

        internal static bool ShowsFactionColumn(string categoryId)
        {
            return categoryId == "starting_units"
                || categoryId == "starting_bonuses";
        }

        private bool FactionColumnShown { get { return ShowsFactionColumn(category); } }

        internal void Show(string categoryId)
        {
            // Show adds cells without clearing first; cells and rows from an earlier Show remain
            // until Clear is called.
            category = categoryId;
            bool hasFaction = ShowsFactionColumn(categoryId);

            // Any category other than the three grid ones hides the panel and builds nothing.
            grid.Panel.gameObject.SetActive(ShowsGrid(categoryId));

            grid.Panel.offsetMin = TabbedChrome.ContentOffsetMin;
            grid.Panel.offsetMax = TabbedChrome.ContentOffsetMax;

            factionColumn.gameObject.SetActive(hasFaction);

            if (categoryId == "starting_items")
            {
                BuildItemGrid();
            }
            else if (hasFaction)
            {
                // The first time a faction category is shown, the column's first entry is chosen.
                if (selectedFactionId == null) selectedFactionId = factionColumn.FirstId;
                factionColumn.Select(selectedFactionId, false);
                factionColumn.Layout();
                BuildFactionGrid();
            }
        }

        internal void Clear()
        {
            bool hadCells = grid.Views.Count > 0;
            grid.Clear();
            rows.Clear();
            // TrimRtPoolNextFrame is called only when cells were actually removed.
            if (hadCells) OverlayScreen.TrimRtPoolNextFrame();
        }

        private void OnFactionSelected(string factionId)
        {
            selectedFactionId = factionId;
            // The id is stored even while the column is hidden, but the grid is rebuilt only when
            // the current category shows the column.
            if (!FactionColumnShown) return;
            Clear();
            BuildFactionGrid();
        }

        private void BuildFactionGrid()
        {
            if (category == "starting_bonuses") { BuildBonusGrid(); return; }
            BuildUnitGrid();
        }

        private void BuildItemGrid()
        {
            foreach (IntConfigEntry entry in ConfigCatalog.StartingItemEntries)
            {
                string itemId = ConfigCatalog.ItemIdOf(entry);
                ItemDef def = ItemCatalog.ById(itemId);
                // Entries whose item id has no ItemDef are skipped and get no row.
                if (def == null) continue;

                ConfigRow row = new ConfigRow { Entry = entry, ItemId = itemId, Edited = edited };
                row.Cell = grid.AddItem(CardChoices.BuildItemChoice(def), row);
                rows.Add(row);
            }
            grid.Relayout();
        }

        private void AddCardRow(ConfigRow row, CardChoice choice, string unitId)
        {
            row.Edited = edited;
            // unitId is null for bonus rows.
            row.Cell = grid.AddCard(choice, unitId, row);
            rows.Add(row);
        }

        private void BuildUnitGrid()
        {
            Faction faction = FactionLookup.Find(selectedFactionId);
            // An unknown faction adds no cards and skips Relayout.
            if (faction == null) return;

            foreach (string unitId in FactionLookup.RosterUnitIds(faction))
            {
                UnitBlueprint blueprint = CardPools.GetUnit(unitId);
                // Roster units without a blueprint are skipped.
                if (blueprint == null) continue;
                AddCardRow(new ConfigRow { Entry = ConfigCatalog.UnitEntry(unitId), UnitId = unitId },
                    CardChoices.BuildUnitChoice(unitId, blueprint, null, false, false), unitId);
            }
            grid.Relayout();
        }

        private void BuildBonusGrid()
        {
            Faction faction = FactionLookup.Find(selectedFactionId);
            if (faction == null) return;

            // Every bonus is offered for the selected faction; bonuses with no config entry for
            // that faction are skipped.
            foreach (FactionBonusDef def in FactionBonusCatalog.All)
            {
                IntConfigEntry entry = ConfigCatalog.BonusEntry(selectedFactionId, def.Id);
                if (entry == null) continue;
                AddCardRow(new ConfigRow { Entry = entry, BonusId = def.Id, FactionId = selectedFactionId },
                    CardChoices.BuildBonusChoice(def, faction, null, false), null);
            }
            grid.Relayout();
        }

        private void OnCellBuilt(CardGrid.Cell cell)
        {
            ConfigRow row = cell.Tag as ConfigRow;
            if (row == null) return;
            BuildQuantityWidget(row, cell.Rect);
            // Refresh runs only after Field, Minus and Plus have been assigned.
            row.Refresh();
        }

        private static void OnCellDestroying(CardGrid.Cell cell)
        {
            ConfigRow row = cell.Tag as ConfigRow;
            if (row == null) return;

            // Found by QtyWidgetName, which must match the name BuildQuantityWidget gives the
            // holder.
            Transform widget = cell.Rect != null ? cell.Rect.Find(QtyWidgetName) : null;
            if (widget != null) UnityEngine.Object.Destroy(widget.gameObject);
            // Clearing these references stops the row from pointing at destroyed controls once its
            // cell is gone.
            row.Field = null;
            row.Minus = null;
            row.Plus = null;
        }

        /// <summary>[-] [typed] [+] pinned under the card.</summary>
        private static void BuildQuantityWidget(ConfigRow row, RectTransform cellRt)
        {
            GameObject holder = new GameObject(QtyWidgetName, typeof(RectTransform));
            holder.transform.SetParent(cellRt, false);
            RectTransform widget = holder.GetComponent<RectTransform>();
            // Anchored to the cell's bottom edge across its full width, QtyHeight (40) tall.
            widget.anchorMin = new Vector2(0f, 0f);
            widget.anchorMax = new Vector2(1f, 0f);
            widget.pivot = new Vector2(0.5f, 0f);
            widget.offsetMin = Vector2.zero;
            widget.offsetMax = new Vector2(0f, QtyHeight);

            // The steppers sit at the left and right middle of the strip and step by -1 and +1.
            row.Minus = BuildStepper(row, widget, "Minus", "-", new Vector2(0f, 0.5f), -1);
            row.Plus = BuildStepper(row, widget, "Plus", "+", new Vector2(1f, 0.5f), 1);

            // QtyCharacterLimit lets at most two characters be typed.
            row.Field = ConfigSettingsPanel.BuildNumberField(row, widget,
                new Vector2(QtyButtonSize, QtyButtonSize), new Vector2(0.5f, 0.5f),
                Vector2.zero, QtyFontSize, QtyCharacterLimit, TMP_InputField.ContentType.IntegerNumber);
            RectTransform fieldRt = row.Field.GetComponent<RectTransform>();
            // The field stretches between the steppers, inset QtyButtonSize + QtyButtonGap = 46 on
            // each side, so in a 200-wide cell it is 108 wide.
            fieldRt.anchorMin = new Vector2(0f, 0f);
            fieldRt.anchorMax = new Vector2(1f, 1f);
            fieldRt.offsetMin = new Vector2(QtyButtonSize + QtyButtonGap, 0f);
            fieldRt.offsetMax = new Vector2(-(QtyButtonSize + QtyButtonGap), 0f);
        }

        private static Button BuildStepper(ConfigRow row, RectTransform parent, string name, string glyph, Vector2 anchor, int delta)
        {
            ConfigRow captured = row;
            // The entry id in the name ties each stepper to its entry; clicks call Step on the
            // captured row with this stepper's delta.
            return UiFactory.CreateTextButton(parent, name + "_" + row.Entry.Id, glyph,
                30f, anchor, Vector2.zero,
                new Vector2(QtyButtonSize, QtyButtonSize), () => captured.Step(delta),
                true, ConfigSettingsPanel.FieldColor, QtyCornerRadius);
        }
    }
}
