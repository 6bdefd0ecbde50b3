/*
 * Builds the frame for tabbed overlays. Create makes a black header strip along the overlay's top
 * edge and puts this component on it. It then adds the title and the exit button inside the strip,
 * and places the tab bar beside it on the overlay, below the header. The title shows the selected
 * tab's text and icon; it updates when ShowTab runs or when that tab's icon finishes loading.
 * Extra header buttons line up to the right of the title and move whenever the title's width
 * changes. BuildTitle must run before LayoutTitle, which Create ensures.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Shared frame for full-screen overlays that have tabs on the left, a content panel on the
    // right, and a header strip with the exit button.
    public class TabbedChrome : MonoBehaviour
    {
        public const float SideMargin = 40f;          // content inset from the overlay's left/right edges
        public const float HeaderHeight = 104f;       // header band height, including the top inset
        public const float TopMargin = 120f;          // content/tab-bar top inset: header height + 16 px gap
        public const float BottomMargin = 40f;        // tab-bar and content panel bottom inset
        public const float ColumnGap = 24f;           // gap between tab bar and content panel
        public const float TitleIconSize = 48f;       // title sprite, left of the title text
        public const float TitleFontSize = 40f;

        // The title text is laid out width-to-content (see LayoutTitle) and the parked header
        // buttons are dealt out side by side from the title's right edge in AddHeaderButton order.
        private const float TitleTextWidth = 600f;
        public const float HeaderButtonGap = 24f;     // empty room between parked header buttons

        /// <summary>
        /// 40 + 64 + 24 = 128 px.
        /// </summary>
        public static float ContentLeft => SideMargin + TabBar.ButtonSize + ColumnGap;  // content panel left edge, right of the tab bar

        // Anchor offsets for content panels on top of the fullscreen base rect:
        // right of the tab bar and below the header, with the standard side and bottom margins.
        public static Vector2 ContentOffsetMin => new Vector2(ContentLeft, BottomMargin);
        /// <summary>
        /// Negative offsets inset from the top-right corner: 40 px from the right, 120 px from the
        /// top.
        /// </summary>
        public static Vector2 ContentOffsetMax => new Vector2(-SideMargin, -TopMargin);

        public static readonly Color HeaderColor = Color.black;      // header fill
        public static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.28f); // content panel fill
        public static readonly Color ToggleOnColor = new Color(1f, 0.55f, 0.1f);

        public TabBar Tabs { get; private set; }

        // A per-tab title override; by default the title is the tab's label.
        public Func<string, string> TitleFor;

        /// <summary>
        /// Kept in AddHeaderButton order; LayoutTitle positions them in this order.
        /// </summary>
        private readonly List<Button> headerButtons = new List<Button>();
        private Image titleIcon;
        private TextMeshProUGUI titleText;

        // Builds the header with its title and exit button, and the tab bar below it.
        public static TabbedChrome Create(Transform overlay, IList<TabBar.Tab> tabs,
            Action<string> onSelect, UnityEngine.Events.UnityAction onClose)
        {
            var headerGo = new GameObject("Header", typeof(RectTransform), typeof(Image));
            headerGo.transform.SetParent(overlay, false);
            var headerRect = headerGo.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.anchoredPosition = Vector2.zero;
            // Stretched across the full width, hanging from the top edge, 104 px tall.
            headerRect.sizeDelta = new Vector2(0f, HeaderHeight);
            var headerImg = headerGo.GetComponent<Image>();
            headerImg.color = HeaderColor;
            // The strip takes pointer raycasts, so clicks on it don't reach anything behind it.
            headerImg.raycastTarget = true;
            LowPolyTheme.Attach(headerRect, LowPolyTheme.Slot.Header);

            // The component lives on the header, so everything BuildTitle and AddHeaderButton
            // create is parented to the strip.
            var chrome = headerGo.AddComponent<TabbedChrome>();
            chrome.BuildTitle();
            UiFactory.CreateIconButton(headerGo.transform, "ExitButton",
                new Vector2(1f, 0.5f), new Vector2(-SideMargin, 0f),
                TabBar.ButtonSize, ConfigIcons.Exit(), onClose);
            // The tab bar is parented to the overlay, not the header, and starts 120 px from the
            // top.
            chrome.Tabs = TabBar.Create(overlay, SideMargin, TopMargin, BottomMargin,
                tabs, onSelect);
            var self = chrome;
            chrome.Tabs.IconLoaded = id =>
            {
                // Icons can arrive after the tab is shown; only the selected tab's icon refreshes
                // the title, and the null checks cover a destroyed chrome.
                if (self != null && self.Tabs != null && id == self.Tabs.Selected)
                    self.RefreshTitle();
            };
            return chrome;
        }

        // Sprite first, label after it, both vertically centered on the strip.
        private void BuildTitle()
        {
            titleIcon = UiFactory.CreateIcon(transform, "TitleIcon", TitleIconSize, null);
            var iconRect = titleIcon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            // Centered at 40 + 32 = 72 px, which lines it up over the tab column.
            iconRect.anchoredPosition = new Vector2(SideMargin + TabBar.ButtonSize * 0.5f, 0f);

            titleText = UiFactory.CreateText(transform, "Title", "", TitleFontSize,
                Vector2.zero, new Vector2(TitleTextWidth, HeaderHeight), TextAlignmentOptions.Left);
            var tr = titleText.rectTransform;
            tr.pivot = new Vector2(0f, 0.5f);
            tr.anchorMin = tr.anchorMax = new Vector2(0f, 0.5f);
            // Starts at 128 px, level with the content panel's left edge.
            tr.anchoredPosition = new Vector2(ContentLeft, 0f);
            titleText.color = Color.white;
        }

        public void ShowTab(string id)
        {
            // Selects without notifying onSelect, whose handlers call this, then updates the title.
            if (Tabs != null) Tabs.Select(id, notify: false);
            RefreshTitle();
        }

        private void RefreshTitle()
        {
            if (Tabs == null || titleText == null) return;
            var id = Tabs.Selected;
            titleText.text = TitleFor != null ? TitleFor(id) : Tabs.LabelOf(id);
            var icon = Tabs.IconSprite(id);
            if (titleIcon != null)
            {
                titleIcon.sprite = icon;
                // With no icon the image is hidden, not drawn empty.
                titleIcon.enabled = icon != null;
            }
            LayoutTitle();
        }

        // Width follows the text so parked header buttons can sit beside it; the text is
        // left-pivoted, so it still starts at the same place.
        private void LayoutTitle()
        {
            // Rebuilds the text mesh so preferredWidth reflects text that was just set.
            titleText.ForceMeshUpdate();
            float width = titleText.preferredWidth + 4f;
            titleText.rectTransform.sizeDelta = new Vector2(width, HeaderHeight);
            // A 200 px title gives width 204 and a first button at 128 + 204 + 24 = 356; the next
            // one goes at 356 + 64 + 24 = 444.
            float x = ContentLeft + width + HeaderButtonGap;
            foreach (var btn in headerButtons)
            {
                // Destroyed buttons are skipped; hidden ones still keep their place in the row.
                if (btn == null) continue;
                btn.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, 0f);
                x += TabBar.ButtonSize + HeaderButtonGap;
            }
        }

        // Icon button parked on the header, starting where the title text ends.
        // Hidden until the caller shows it.
        public Button AddHeaderButton(string name, Action<Action<Sprite>> icon,
            UnityEngine.Events.UnityAction onClick, float iconFrac)
        {
            var btn = UiFactory.CreateIconButton(transform, name,
                new Vector2(0f, 0.5f), Vector2.zero, TabBar.ButtonSize, icon, onClick,
                null, 0f,
                TabBar.ButtonSize * iconFrac);
            headerButtons.Add(btn);
            // Laid out right away, so the button already has its place before the caller shows it.
            LayoutTitle();
            btn.gameObject.SetActive(false);
            return btn;
        }
    }
}
