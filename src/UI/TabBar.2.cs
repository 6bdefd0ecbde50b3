using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // A row of square tab buttons pinned top-left. Selection is tracked by TabBar.Tab.Id strings. The selection backdrop — a rounded
    // square — scales 0.6->1.0, fades in and shifts black->white while the tab's icon shifts white->black.
    public class TabBar : MonoBehaviour
    {
        public class Tab
        {
            public string Id;
            public Action<Action<Sprite>> IconLoader;
            public string Label;
        }

        public const float ButtonSize = 64f;
        public const float Gap = 12f;
        public static readonly Color UnselectedIconColor = Color.white;
        public static readonly Color SelectedIconColor = Color.black;                     // read over the selection's white
        public const float IconFrac = 0.66f;   // icon edge ~ 42px
        public const float SelectionStartScale = 0.6f;   // selection grows 0.6 -> 1.0
        public const float SelectSec = 0.18f;            // selection tween duration
        public static readonly Color SelectionFromColor = Color.black;
        public static readonly Color SelectionToColor = Color.white;
        public const float IconShadowAlpha = 0.55f;  // drop shadow under the icon
        public static readonly Vector2 IconShadowOffset = new Vector2(2f, -2f);

        private class Entry
        {
            public string Id;
            public RectTransform Selection; // selection image: black->white fill while its size and opacity scale up on selection
            public Image SelectionImage;
            public Image Icon;              // the tab's icon image, enabled once its sprite resolves
            public Shadow IconShadow;       // fades away on the selected tab
            public TextMeshProUGUI Caption; // text label for a tab without an icon
            public float Sel;               // current selection strength 0..1
        }

        private const string SelectionSpriteFile = "roundedsquare.png";   // the rounded square art next to the mod DLL

        private readonly List<Entry> entries = new List<Entry>();
        private Action<string> onSelect;
        private static Sprite selectionSprite;
        private static bool selectionSpriteTried;

        public string Selected { get; private set; }
        public RectTransform Rect { get { return transform as RectTransform; } }

        public static TabBar Create(Transform parent, Vector2 anchoredTopLeft,
            IList<Tab> tabs, Action<string> onSelect)
        {
            GameObject go = new GameObject("TabBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);   // top-left anchored: the caller stacks under it
            rt.anchoredPosition = anchoredTopLeft;
            rt.sizeDelta = new Vector2(tabs.Count * ButtonSize + Mathf.Max(0, tabs.Count - 1) * Gap, ButtonSize);

            TabBar bar = go.AddComponent<TabBar>();
            bar.onSelect = onSelect;
            for (int i = 0; i < tabs.Count; i++) bar.BuildButton(tabs[i], i);
            return bar;
        }

        private static Sprite SelectionSprite()
        {
            if (!selectionSpriteTried)
            {
                selectionSpriteTried = true;
                selectionSprite = UiFactory.LoadPngSprite(SelectionSpriteFile);
                if (selectionSprite == null)
                {
                    Log.Warn("Assets\\Sprites\\roundedsquare.png missing next to the mod DLL (reinstall the mod); tab selection is a plain square.");
                }
            }
            return selectionSprite;
        }

        private void BuildButton(Tab tab, int index)
        {
            GameObject go = new GameObject("Tab_" + tab.Id, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rt.anchoredPosition = new Vector2(index * (ButtonSize + Gap), 0f);

            Image bg = go.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);   // clickable-only image; the selection image is the visible selector
            bg.raycastTarget = true;

            GameObject selGo = new GameObject("Selection", typeof(RectTransform), typeof(Image));
            selGo.transform.SetParent(go.transform, false);
            RectTransform selection = selGo.GetComponent<RectTransform>();
            selection.pivot = selection.anchorMin = selection.anchorMax = new Vector2(0.5f, 0.5f);
            selection.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            Image selectionImage = selGo.GetComponent<Image>();
            selectionImage.sprite = SelectionSprite();
            selectionImage.preserveAspect = true;
            selectionImage.raycastTarget = false;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            RectTransform iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.pivot = iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.sizeDelta = Vector2.one * (ButtonSize * IconFrac);   // square box, aspect-preserving fit
            Image icon = iconGo.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = false;                                       // enabled once a tab icon is in hand

            Shadow shadow = iconGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, IconShadowAlpha);
            shadow.effectDistance = IconShadowOffset;

            Entry entry = new Entry { Id = tab.Id, Selection = selection, SelectionImage = selectionImage, Icon = icon, IconShadow = shadow };
            entries.Add(entry);

            if (tab.IconLoader != null)
            {
                tab.IconLoader(sprite =>
                {
                    if (icon == null || sprite == null) return;
                    icon.sprite = sprite;
                    icon.enabled = true;
                    ApplyLook(entry);   // a tab selected before its icon arrived must come in black, not flash the idle white
                });
            }
            else if (!string.IsNullOrEmpty(tab.Label))
            {
                entry.Caption = UiFactory.CreateText(go.transform, "Caption", tab.Label, 18f, Vector2.zero,
                    new Vector2(ButtonSize, ButtonSize), TMPro.TextAlignmentOptions.Center);
                entry.Caption.raycastTarget = false;
            }
            ApplyLook(entry);

            string captured = tab.Id;
            go.GetComponent<Button>().onClick.AddListener(() => Select(captured, notify: true));
        }

        // selects by Tab.Id; notifies only when asked. The very first selection snaps instead of
        // tweening into place; every later change tweens in Update.
        public void Select(string id, bool notify)
        {
            bool snap = Selected == null;
            Selected = id;
            foreach (Entry entry in entries)
            {
                if (snap) entry.Sel = entry.Id == id ? 1f : 0f;
                ApplyLook(entry);
            }
            if (notify && onSelect != null) onSelect(id);
        }

        private void Update()
        {
            float step = Time.unscaledDeltaTime / SelectSec;
            foreach (Entry entry in entries)
            {
                float target = entry.Id == Selected ? 1f : 0f;
                if (Mathf.Approximately(entry.Sel, target)) continue;
                entry.Sel = Mathf.MoveTowards(entry.Sel, target, step);
                ApplyLook(entry);
            }
        }

        // the selection scales 0.6->1.0, fades 0->1 and shifts black->white as Sel goes 0->1; the icon and caption
        // shift from white to black on the same curve, and the icon shadow fades out.
        private void ApplyLook(Entry entry)
        {
            float k = Mathf.SmoothStep(0f, 1f, entry.Sel);
            if (entry.Selection != null)
            {
                entry.Selection.localScale = Vector3.one * Mathf.Lerp(SelectionStartScale, 1f, k);
                Color sc = Color.Lerp(SelectionFromColor, SelectionToColor, k);
                entry.SelectionImage.color = new Color(sc.r, sc.g, sc.b, k);
            }
            Color icon = Color.Lerp(UnselectedIconColor, SelectedIconColor, k);
            if (entry.Icon != null) entry.Icon.color = icon;
            if (entry.IconShadow != null) entry.IconShadow.effectColor = new Color(0f, 0f, 0f, IconShadowAlpha * (1f - k));
            if (entry.Caption != null) entry.Caption.color = icon;
        }
    }
}
