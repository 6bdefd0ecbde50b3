/*
 * Builds the settings overlay: a tabbed frame whose tabs choose a category, a scrolling list panel
 * for ordinary settings and a grid panel for the rest. Opening the overlay creates the frame, then
 * both panels, then selects "general". SelectCategory uses both panels without null checks, so
 * that order is required. Each ConfigRow links one entry to its widgets, redraws itself after
 * every change and then calls its Edited callback. That callback is RefreshResets, which updates
 * section resets, the header's category reset and the tab badges from ConfigStore.Data.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Links one ConfigEntry to the widgets that show it. Which widgets are set depends on the
    /// entry kind, and the methods skip kinds or widgets that do not apply.
    /// </summary>
    internal sealed class ConfigRow
    {
        public ConfigEntry Entry;
        public TMP_InputField Field;
        public Button Reset;
        public Image ResetIcon;
        public Button Minus;
        public Button Plus;
        public Button Toggle;
        public TextMeshProUGUI ToggleLabel;
        public string ItemId;
        public string UnitId;
        public string BonusId;
        public string FactionId;
        public string Section;
        public CardGrid.Cell Cell;
        public Action Edited;

        /// <summary>
        /// Hands the typed text to ConfigStore.ApplyText, then redraws, so the field shows the
        /// value as stored, not as typed.
        /// </summary>
        public void Commit(string text)
        {
            ConfigStore.ApplyText(Entry, text);
            AfterEdit();
        }

        public void ResetToDefault()
        {
            ConfigStore.Reset(Entry);
            AfterEdit();
        }

        /// <summary>
        /// Does nothing for non-bool entries. Unlike the other edits, it flips ConfigStore.Data
        /// directly and calls ConfigStore.Save itself.
        /// </summary>
        public void Flip()
        {
            var boolEntry = Entry as BoolConfigEntry;
            if (boolEntry == null)
                return;
            boolEntry.Flip(ConfigStore.Data);
            ConfigStore.Save();
            AfterEdit();
        }

        /// <summary>
        /// Adds delta to the stored value and submits the sum through ApplyInt. For example, a
        /// value of 5 with delta -1 submits 4.
        /// </summary>
        public void Step(int delta)
        {
            var intEntry = Entry as IntConfigEntry;
            if (intEntry == null)
                return;
            int current = intEntry.Get(ConfigStore.Data);
            ConfigStore.ApplyInt(intEntry, current + delta);
            AfterEdit();
        }

        /// <summary>
        /// Edited is the panel's callback, which on this screen is ConfigScreen.RefreshResets.
        /// </summary>
        private void AfterEdit()
        {
            Refresh();
            if (Edited != null)
                Edited();
        }

        public void Refresh()
        {
            // SetTextWithoutNotify rewrites the text without raising the field's value-changed
            // event.
            if (Field != null)
                Field.SetTextWithoutNotify(Entry.Display(ConfigStore.Data));
            if (ToggleLabel != null)
                ToggleLabel.text = Entry.Display(ConfigStore.Data);
            RefreshReset();
            RefreshSteppers();
            TintColorField();
        }

        private void TintColorField()
        {
            var colorEntry = Entry as ColorConfigEntry;
            if (colorEntry == null || Field == null || Field.textComponent == null)
                return;
            // A colour field's text is drawn in the colour it holds.
            Field.textComponent.color = colorEntry.ColorOf(ConfigStore.Data);
        }

        private void RefreshReset()
        {
            if (Reset == null)
                return;
            // The reset button is disabled while the entry is at its default, and its icon is
            // dimmed through ResetIconColor.
            bool atDefault = Entry.IsDefault(ConfigStore.Data);
            Reset.interactable = !atDefault;
            if (ResetIcon != null)
                ResetIcon.color = ConfigSettingsPanel.ResetIconColor(!atDefault);
        }

        private void RefreshSteppers()
        {
            var intEntry = Entry as IntConfigEntry;
            if (intEntry == null)
                return;
            int value = intEntry.Get(ConfigStore.Data);
            // Minus dims at or below Min and Plus at or above Max. For example, with Min 0 and a
            // value of 0, only Minus is dimmed.
            MenuButtons.SetMenuButtonDimmed(Minus, value <= intEntry.Min);
            MenuButtons.SetMenuButtonDimmed(Plus, value >= intEntry.Max);
        }
    }

    public class ConfigScreen : SingletonOverlay<ConfigScreen>
    {
        private const float CategoryResetIconFrac = 0.5f;

        private TabbedChrome chrome;
        private Button categoryReset;
        private ConfigSettingsPanel settings;
        private ConfigGridPanel gridPanel;
        private string selectedCategory;

        /// <summary>
        /// Opens the overlay under the name "ConfigOverlay" and runs Build on the new instance.
        /// </summary>
        public static ConfigScreen Open()
        {
            return OpenOverlay("ConfigOverlay", delegate(ConfigScreen s) { s.Build(); });
        }

        private void Build()
        {
            BuildChrome();
            settings = ConfigSettingsPanel.Create(transform, RefreshResets);
            gridPanel = new ConfigGridPanel(transform, RefreshResets);
            // Runs only after both panels exist, because SelectCategory clears and fills them.
            SelectCategory("general");
            OnBack = CloseScreen;
        }

        protected override void OnDestroyOverlay()
        {
            base.OnDestroyOverlay();
            OverlayScreen.TrimRtPoolNextFrame();
        }

        /// <summary>
        /// Reports focused fields from both panels every frame, so InputLatched covers grid fields
        /// too.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (settings != null && gridPanel != null)
                settings.TrackFocus(gridPanel.Rows);
        }

        /// <summary>
        /// Refuses the back action while a field is focused or was focused on the previous frame,
        /// so a back press that ends editing does not also close the overlay.
        /// </summary>
        protected override bool BackBlocked()
        {
            return settings != null && settings.InputLatched;
        }

        /// <summary>
        /// Lazily yields the list rows first, then the grid rows.
        /// </summary>
        private IEnumerable<ConfigRow> AllRows()
        {
            foreach (ConfigRow row in settings.Rows)
                yield return row;
            foreach (ConfigRow row in gridPanel.Rows)
                yield return row;
        }

        private void BuildChrome()
        {
            List<TabBar.Tab> tabs = BuildTabs();
            chrome = TabbedChrome.Create(transform, tabs, SelectCategory, delegate { CloseScreen(); });
            categoryReset = chrome.AddHeaderButton(
                "CategoryReset",
                ConfigIcons.Refresh(),
                delegate { ResetCategory(selectedCategory); },
                CategoryResetIconFrac);
        }

        private static List<TabBar.Tab> BuildTabs()
        {
            var tabs = new List<TabBar.Tab>();
            // Adds one tab per user category. Dev categories get the toggle-on fill, and all
            // others get white.
            foreach (ConfigCategory category in ConfigCatalog.UserCategories)
            {
                tabs.Add(new TabBar.Tab
                {
                    Id = category.Id,
                    IconLoader = CategoryIcon(category.Id),
                    Label = category.Name.ToUpperInvariant(),
                    FillColor = ConfigCatalog.IsDevCategory(category.Id) ? TabbedChrome.ToggleOnColor : Color.white
                });
            }
            return tabs;
        }

        private void RefreshTabBadges()
        {
            if (chrome == null || chrome.Tabs == null)
                return;
            ConfigData data = ConfigStore.Data;
            Color tint = ConfigStore.CustomRunColor;
            // Each user category shows a badge in the custom-run colour while any of its entries
            // differ from default.
            foreach (ConfigCategory category in ConfigCatalog.UserCategories)
            {
                bool modified = ConfigCatalog.IsCategoryModified(data, category.Id);
                chrome.Tabs.SetBadge(category.Id, modified, tint);
            }
        }

        /// <summary>
        /// Unknown ids fall back to the cog icon. The appearance tab hands back
        /// TimelineIcons.Circle directly instead of loading a sprite.
        /// </summary>
        private static Action<Action<Sprite>> CategoryIcon(string categoryId)
        {
            if (categoryId == "starting_items") return ConfigIcons.StartingItems();
            if (categoryId == "starting_units") return ConfigIcons.StartingUnits();
            if (categoryId == "starting_bonuses") return ConfigIcons.StartingBonuses();
            if (categoryId == "event_order") return ConfigIcons.EventOrder();
            if (categoryId == "appearance")
                return delegate(Action<Sprite> callback) { callback(TimelineIcons.Circle); };
            return ConfigIcons.Cog();
        }

        private void RefreshCategoryResets()
        {
            if (categoryReset != null)
            {
                // With no selected category, this counts as unmodified and the button is hidden.
                bool modified = selectedCategory != null &&
                                ConfigCatalog.IsCategoryModified(ConfigStore.Data, selectedCategory);
                categoryReset.gameObject.SetActive(modified);
                Image categoryImage = UiFactory.IconOf(categoryReset);
                if (categoryImage != null)
                    categoryImage.color = modified ? ConfigStore.CustomRunColor : Color.white;
            }
            RefreshTabBadges();
        }

        private void RefreshResets()
        {
            if (settings != null)
                settings.RefreshSectionResets();
            RefreshCategoryResets();
        }

        /// <summary>
        /// Resets the stored values, then redraws only the rows of that category in both panels,
        /// and finally refreshes every reset button and badge.
        /// </summary>
        internal void ResetCategory(string categoryId)
        {
            ConfigStore.ResetCategory(categoryId);
            foreach (ConfigRow row in AllRows())
            {
                if (row.Entry.Category == categoryId)
                    row.Refresh();
            }
            RefreshResets();
        }

        internal void ResetSection(string sectionId)
        {
            settings.ResetSection(sectionId);
        }

        internal void SelectCategory(string id)
        {
            // An unknown id falls back to the first of all categories, not just user categories.
            // If there are no categories, the id is kept as given.
            if (ConfigCatalog.CategoryById(id) == null && ConfigCatalog.Categories.Length > 0)
                id = ConfigCatalog.Categories[0].Id;
            selectedCategory = id;
            if (chrome != null)
                chrome.ShowTab(id);
            // Both panels are emptied before the new category is shown, so rows from the previous
            // tab never remain.
            settings.Clear();
            gridPanel.Clear();
            bool grid = ConfigGridPanel.ShowsGrid(id);
            bool devCategory = false;
            bool usesSettings = !grid && !devCategory;
            settings.gameObject.SetActive(usesSettings);
            // gridPanel.Show is called for every category, including those shown by the list
            // panel.
            gridPanel.Show(id);
            if (usesSettings)
                settings.Build(id);
            RefreshCategoryResets();
        }
    }
}
