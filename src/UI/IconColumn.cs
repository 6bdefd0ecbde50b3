/*
 * Builds and runs a vertical strip of square icon buttons, one per Item, that can scroll and holds
 * one selected id. A derived type calls Build to create the strip, a clipped content container,
 * one button per item and two hidden arrow buttons. SetItems later replaces the buttons in place.
 * Clicks and Select set Selected and report it through onSelect. Update eases each button's Sel
 * value toward 0 or 1 and recolours the button, eases the scroll offset toward its target, and
 * runs Layout again whenever the strip's height changes. Mouse-wheel input reaches the column
 * through a relay component on the strip.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class IconColumn : MonoBehaviour
    {
        /// <summary>
        /// Describes one button. Id is the key used for selection, badges and lookups. IconLoader
        /// is handed a callback that takes the sprite; a null sprite, or a null loader, shows Label
        /// as a caption instead. FillColor and SelectedIconColor are the colours reached at full
        /// selection. ObjectName, when set, replaces Id in the button's GameObject name.
        /// </summary>
        public class Item
        {
            public string Id;
            public Action<Action<Sprite>> IconLoader;
            public string Label;
            public Color FillColor = Color.white;
            public Color SelectedIconColor = Color.black;
            public string ObjectName;
        }

        /// <summary>
        /// Vertical space between buttons; it is also part of one scroll step (size + Gap) and of
        /// ContentLeft.
        /// </summary>
        public const float Gap = 12f;
        /// <summary>
        /// The *Frac constants are fractions of the button size: for a 60-unit button the icon is
        /// 39.6 units wide and the corner radius is 13.2.
        /// </summary>
        public const float IconFrac = 0.66f;
        public const float ButtonCornerFrac = 0.22f;
        public const float SelectSec = 0.18f;
        public const float IconShadowAlpha = 0.55f;
        public const float CaptionSize = 14f;
        public const float ArrowInset = 4f;
        public const float ArrowButtonSize = 36f;
        public const float ArrowIconFrac = 0.6f;
        public const float ScrollSec = 0.15f;
        /// <summary>
        /// Amount of accumulated wheel delta that makes one scroll step.
        /// </summary>
        public const float WheelNotch = 1f;
        public const float BadgeFrac = 0.375f;
        public const float BadgeInsetFrac = 0.06f;
        /// <summary>
        /// The clip reaches past the strip's top and right edges by this fraction, so badges at a
        /// button's corner are not cut off.
        /// </summary>
        public const float BadgeClipFrac = 0.18f;

        public static readonly Color IdleSquareColor = Color.black;
        public static readonly Color IdleIconColor = Color.white;
        public static readonly Vector2 IconShadowOffset = new Vector2(2f, -2f);
        public static readonly Color ArrowBackingColor = new Color(0f, 0f, 0f, 0.85f);

        /// <summary>
        /// Runtime state of one built button. Sel runs from 0 (idle) to 1 (selected) and drives the
        /// colours set in ApplyLook.
        /// </summary>
        private class Entry
        {
            public Item Def;
            public RectTransform Rect;
            public Image Square;
            public Image Icon;
            public Shadow IconShadow;
            public TextMeshProUGUI Caption;
            public Image Badge;
            public float Sel;
        }

        private Action<string> onSelect;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// The strip's left offset in its parent; it is used only by ContentLeft.
        /// </summary>
        private float left;
        private float size;
        private RectTransform clip;
        private RectTransform content;
        private Button upArrow;
        private Button downArrow;
        /// <summary>
        /// Stays false until the first Select call, which snaps the looks into place instead of
        /// animating them.
        /// </summary>
        private bool everSelected;
        private string objectPrefix = "Item_";
        /// <summary>
        /// The current content offset, eased toward scrollTarget in Update; Layout clamps both
        /// values to [0, ScrollMax].
        /// </summary>
        private float scroll;
        private float scrollTarget;
        /// <summary>
        /// Wheel delta left over that is still smaller than one notch.
        /// </summary>
        private float wheelAccumulator;
        private float clipPad;
        /// <summary>
        /// Starts at -1, so the first Update that sees a positive height runs Layout.
        /// </summary>
        private float laidOutHeight = -1f;
        /// <summary>
        /// When true, clicking the button that is already selected clears the selection to null.
        /// </summary>
        public bool AllowDeselect;
        /// <summary>
        /// Called with the item id once a loader supplies a non-null sprite.
        /// </summary>
        public Action<string> IconLoaded;
        public Action<float> OnLayout;

        public string Selected { get; private set; }
        public RectTransform Rect => transform as RectTransform;
        public int Count => entries.Count;
        public float Width => size;
        /// <summary>
        /// X position just right of the strip, with a Gap on each side. Example: left 20 and size
        /// 60 give 20 + 60 + 24 = 104.
        /// </summary>
        public float ContentLeft => left + size + Gap * 2f;
        /// <summary>
        /// ScrollMax and Overflowing are set only by Layout.
        /// </summary>
        public float ScrollMax { get; private set; }
        public bool Overflowing { get; private set; }
        public string FirstId => entries.Count > 0 ? entries[0].Def.Id : null;

        /// <summary>
        /// Creates the strip under parent and attaches a column of type T to it. The strip is
        /// anchored to the parent's left edge, spans the parent's height minus top and bottom, and
        /// is buttonSize wide. Null items are skipped. Layout is not called here; the first Update
        /// runs it once the strip has a height.
        /// </summary>
        protected static T Build<T>(Transform parent, string name, string objectPrefix, float left, float top, float bottom,
            float buttonSize, IList<Item> items, Action<string> onSelect) where T : IconColumn
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(left + buttonSize, -top);
            Image strip = go.GetComponent<Image>();
            strip.color = new Color(0f, 0f, 0f, 0f);
            // The Image is invisible but still takes raycasts, so wheel events reach WheelRelay
            // over the gaps between buttons too.
            strip.raycastTarget = true;

            T column = go.AddComponent<T>();
            column.onSelect = onSelect;
            column.objectPrefix = objectPrefix;
            column.left = left;
            column.size = buttonSize;
            go.AddComponent<WheelRelay>().Column = column;

            GameObject clipGo = new GameObject("Clip", typeof(RectTransform), typeof(RectMask2D));
            clipGo.transform.SetParent(go.transform, false);
            column.clip = clipGo.GetComponent<RectTransform>();
            UiFactory.Stretch(column.clip);
            column.clipPad = buttonSize * BadgeClipFrac;
            // The clip is widened up and to the right by clipPad. The content is pushed down and
            // narrowed by the same amount, so buttons sit exactly on the strip while their badges
            // can overhang.
            column.clip.offsetMax = new Vector2(column.clipPad, column.clipPad);
            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(clipGo.transform, false);
            column.content = contentGo.GetComponent<RectTransform>();
            column.content.anchorMin = new Vector2(0f, 1f);
            column.content.anchorMax = new Vector2(1f, 1f);
            column.content.pivot = new Vector2(0f, 1f);
            // Content hangs from the top. ApplyScroll later sets y to scroll - clipPad, so a
            // larger scroll raises the buttons.
            column.content.anchoredPosition = new Vector2(0f, -column.clipPad);
            column.content.sizeDelta = new Vector2(-column.clipPad, buttonSize);

            foreach (Item def in items)
            {
                if (def != null)
                {
                    column.BuildItem(def);
                }
            }
            // Arrows are children of the strip added after the clip. As later siblings they draw
            // over the buttons and are not masked.
            column.upArrow = column.BuildArrow("ScrollUp", true);
            column.downArrow = column.BuildArrow("ScrollDown", false);
            return column;
        }

        /// <summary>
        /// Creates one button under the content, records its Entry, starts icon loading and wires
        /// up the click. The button is left at the top-left corner; Layout positions it.
        /// </summary>
        private void BuildItem(Item def)
        {
            GameObject go = new GameObject(objectPrefix + (def.ObjectName ?? def.Id), typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(content, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(size, size);
            Image square = go.GetComponent<Image>();
            UiFactory.StyleRounded(square, IdleSquareColor, size * ButtonCornerFrac);
            square.raycastTarget = true;
            Image icon = UiFactory.CreateIcon(go.transform, "Icon", size * IconFrac, null, true);
            Entry entry = new Entry { Def = def, Rect = rt, Square = square, Icon = icon, IconShadow = icon.GetComponent<Shadow>() };
            entries.Add(entry);

            if (def.IconLoader != null)
            {
                IconColumn self = this;
                // The callback may run at once or later. Unity reports a destroyed Image as null,
                // so a button removed by SetItems before its sprite arrives is ignored.
                def.IconLoader(sprite =>
                {
                    if (icon == null)
                    {
                        return;
                    }
                    if (sprite != null)
                    {
                        icon.sprite = sprite;
                        icon.enabled = true;
                        // Recoloured so the new sprite takes the colour for the entry's current
                        // Sel.
                        ApplyLook(entry);
                        if (self != null && self.IconLoaded != null)
                        {
                            self.IconLoaded(entry.Def.Id);
                        }
                    }
                    else
                    {
                        AddCaption(entry);
                    }
                });
            }
            else
            {
                AddCaption(entry);
            }
            // Applied here as well so a button whose loader has not answered yet starts with the
            // idle colours for Sel 0.
            ApplyLook(entry);

            Button button = go.GetComponent<Button>();
            UiFactory.StyleIconButton(button, icon);
            string captured = def.Id;
            button.onClick.AddListener(() => OnClicked(captured));
        }

        /// <summary>
        /// Adds at most one caption. It does nothing if a caption exists, the button is gone or
        /// Label is empty, so a late failed load cannot add a second caption. The caption fills the
        /// button, wraps, and lets clicks pass through to the button.
        /// </summary>
        private static void AddCaption(Entry entry)
        {
            if (entry.Caption != null || entry.Rect == null || string.IsNullOrEmpty(entry.Def.Label))
            {
                return;
            }
            entry.Caption = UiFactory.CreateText(entry.Rect, "Caption", entry.Def.Label, CaptionSize,
                Vector2.zero, entry.Rect.sizeDelta, TextAlignmentOptions.Center);
            entry.Caption.raycastTarget = false;
            entry.Caption.enableWordWrapping = true;
            UiFactory.Stretch(entry.Caption.rectTransform);
            ApplyLook(entry);
        }

        /// <summary>
        /// Creates a hidden scroll button centred at the top (up) or bottom of the strip, inset by
        /// ArrowInset. A click moves one step: up passes -1 toward the top. The chevron turns +90°
        /// or -90° about z. ApplyScroll shows an arrow only when scrolling that way is possible.
        /// </summary>
        private Button BuildArrow(string name, bool up)
        {
            Button arrow = UiFactory.CreateIconButton(transform, name,
                new Vector2(0.5f, up ? 1f : 0f), new Vector2(0f, up ? -ArrowInset : ArrowInset),
                ArrowButtonSize, ConfigIcons.Chevron(), () => ScrollBy(up ? -1 : 1));
            UiFactory.StyleRounded(arrow.GetComponent<Image>(), ArrowBackingColor, ArrowButtonSize * ButtonCornerFrac);
            Image chevron = UiFactory.IconOf(arrow);
            if (chevron != null)
            {
                chevron.rectTransform.sizeDelta = Vector2.one * (ArrowButtonSize * ArrowIconFrac);
                chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, up ? 90f : -90f);
            }
            arrow.gameObject.SetActive(false);
            return arrow;
        }

        /// <summary>
        /// With AllowDeselect, a second click on the selected id becomes Select(null), which always
        /// notifies.
        /// </summary>
        private void OnClicked(string id)
        {
            if (AllowDeselect && id == Selected)
            {
                id = null;
            }
            Select(id, true);
        }

        /// <summary>
        /// A non-null id that no button has is ignored without notifying; null clears the
        /// selection. Only the very first call snaps every Sel to 0 or 1. After that, only Selected
        /// changes and Update animates over SelectSec. Choosing the current id again still notifies
        /// when notify is true.
        /// </summary>
        public void Select(string id, bool notify)
        {
            if (id != null && Find(id) == null)
            {
                return;
            }
            bool snap = !everSelected;
            everSelected = true;
            Selected = id;
            if (snap)
            {
                foreach (Entry item in entries)
                {
                    item.Sel = item.Def.Id == id ? 1f : 0f;
                    ApplyLook(item);
                }
            }
            if (notify && onSelect != null)
            {
                onSelect(id);
            }
        }

        private Entry Find(string id)
        {
            // Returns the first entry with that id, so with duplicate ids the later buttons are
            // never found.
            return entries.Find(e => e.Def.Id == id);
        }

        public bool Has(string id)
        {
            return id != null && Find(id) != null;
        }

        public Sprite IconSprite(string id)
        {
            Entry entry = Find(id);
            // Gives a sprite only while the icon Image is enabled, which the loader callback does
            // when it supplies a sprite.
            return entry != null && entry.Icon != null && entry.Icon.enabled ? entry.Icon.sprite : null;
        }

        public string LabelOf(string id)
        {
            Entry entry = Find(id);
            return entry == null || entry.Def.Label == null ? "" : entry.Def.Label;
        }

        /// <summary>
        /// Does nothing until the strip has a positive height. The stack is count buttons plus
        /// count-1 gaps. Example: 5 buttons of 60 with Gap 12 make 348, so a 300-high strip
        /// overflows with ScrollMax 48. The 0.5 margin stops an exact fit from counting as
        /// overflow. Re-clamping keeps a shorter list or a taller strip from leaving content
        /// scrolled past its end.
        /// </summary>
        public void Layout()
        {
            RectTransform rt = Rect;
            if (rt == null || clip == null || content == null)
            {
                return;
            }
            float viewport = rt.rect.height;
            if (viewport <= 0f)
            {
                return;
            }
            laidOutHeight = viewport;
            int count = entries.Count;
            float stackHeight = count > 0 ? count * size + (count - 1) * Gap : 0f;
            Overflowing = stackHeight > viewport + 0.5f;
            ScrollMax = Mathf.Max(0f, stackHeight - viewport);
            scrollTarget = Mathf.Clamp(scrollTarget, 0f, ScrollMax);
            scroll = Mathf.Clamp(scroll, 0f, ScrollMax);

            content.sizeDelta = new Vector2(-clipPad, stackHeight);
            for (int i = 0; i < count; i++)
            {
                // Each button sits size+Gap below the previous one: with size 60, index 2 is at y
                // -144.
                entries[i].Rect.anchoredPosition = new Vector2(0f, -(i * (size + Gap)));
            }
            ApplyScroll();
            if (OnLayout != null)
            {
                OnLayout(size);
            }
        }

        /// <summary>
        /// Destroys every button and builds new ones from items. Selected is kept even when the new
        /// list lacks that id. Colours snap to the current selection, scroll returns to the top,
        /// and Layout runs at once.
        /// </summary>
        public void SetItems(IList<Item> items)
        {
            foreach (Entry entry in entries)
            {
                if (entry.Rect != null)
                {
                    // Destroy is deferred to the end of the frame, so deactivating first hides the
                    // old button right away.
                    entry.Rect.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(entry.Rect.gameObject);
                }
            }
            entries.Clear();
            if (items != null)
            {
                foreach (Item def in items)
                {
                    if (def != null)
                    {
                        BuildItem(def);
                    }
                }
            }
            foreach (Entry entry in entries)
            {
                entry.Sel = entry.Def.Id == Selected ? 1f : 0f;
                ApplyLook(entry);
            }
            scroll = scrollTarget = 0f;
            wheelAccumulator = 0f;
            Layout();
        }

        /// <summary>
        /// Ids that are not found are ignored. The badge is created only when first turned on, so
        /// turning off a badge that was never created does nothing.
        /// </summary>
        public void SetBadge(string id, bool on, Color color)
        {
            Entry entry = Find(id);
            if (entry == null || entry.Rect == null)
            {
                return;
            }
            if (entry.Badge == null)
            {
                if (!on)
                {
                    return;
                }
                entry.Badge = UiFactory.AddNotificationDot(entry.Rect, size * BadgeFrac, size * BadgeInsetFrac);
            }
            UiFactory.SetNotificationDot(entry.Badge, on, color);
        }

        /// <summary>
        /// Moves only the target, in whole steps of size+Gap (72 for size 60), clamped to [0,
        /// ScrollMax]. Update eases the visible offset toward it.
        /// </summary>
        public void ScrollBy(int steps)
        {
            scrollTarget = Mathf.Clamp(scrollTarget + steps * (size + Gap), 0f, ScrollMax);
        }

        /// <summary>
        /// Ignored unless the stack overflows. Delta y is subtracted, so a positive delta scrolls
        /// toward the top. Deltas add up until at least one notch: -0.4 then -0.7 give 1.1, which
        /// makes one downward step and carries 0.1. The int cast truncates toward zero, so the
        /// remainder keeps the sign of the delta.
        /// </summary>
        private void OnWheel(float delta)
        {
            if (!Overflowing)
            {
                return;
            }
            wheelAccumulator -= delta;
            int steps = (int)(wheelAccumulator / WheelNotch);
            if (steps == 0)
            {
                return;
            }
            wheelAccumulator -= steps * WheelNotch;
            ScrollBy(steps);
        }

        /// <summary>
        /// Arrow visibility follows scrollTarget rather than scroll, so an arrow hides as soon as
        /// the end is requested. The 0.5 margin absorbs rounding.
        /// </summary>
        private void ApplyScroll()
        {
            if (content != null)
            {
                content.anchoredPosition = new Vector2(0f, scroll - clipPad);
            }
            if (upArrow != null)
            {
                upArrow.gameObject.SetActive(Overflowing && scrollTarget > 0.5f);
            }
            if (downArrow != null)
            {
                downArrow.gameObject.SetActive(Overflowing && scrollTarget < ScrollMax - 0.5f);
            }
        }

        /// <summary>
        /// SmoothStep eases the linear Sel. Example: Sel 0.25 gives t 0.156. The icon shadow fades
        /// from 0.55 alpha at idle to 0 when selected. The caption shares the icon's colour. The
        /// method is static so the loader callback can call it.
        /// </summary>
        private static void ApplyLook(Entry entry)
        {
            float t = Mathf.SmoothStep(0f, 1f, entry.Sel);
            if (entry.Square != null)
            {
                entry.Square.color = Color.Lerp(IdleSquareColor, entry.Def.FillColor, t);
            }
            Color glyph = Color.Lerp(IdleIconColor, entry.Def.SelectedIconColor, t);
            if (entry.Icon != null)
            {
                entry.Icon.color = glyph;
            }
            if (entry.IconShadow != null)
            {
                entry.IconShadow.effectColor = new Color(0f, 0f, 0f, IconShadowAlpha * (1f - t));
            }
            if (entry.Caption != null)
            {
                entry.Caption.color = glyph;
            }
        }

        /// <summary>
        /// Uses unscaled time, so the animations run even while game time is paused or scaled.
        /// </summary>
        private void Update()
        {
            RectTransform rt = Rect;
            if (rt != null && !Mathf.Approximately(rt.rect.height, laidOutHeight))
            {
                Layout();
            }
            if (!Mathf.Approximately(scroll, scrollTarget))
            {
                // Speed is max(ScrollMax, size) per ScrollSec, so even the longest travel,
                // ScrollMax, finishes within 0.15 s.
                scroll = Mathf.MoveTowards(scroll, scrollTarget, Mathf.Max(ScrollMax, size) * Time.unscaledDeltaTime / ScrollSec);
                ApplyScroll();
            }
            // Sel moves 1/SelectSec per second, so a full change of selection takes 0.18 s.
            float delta = Time.unscaledDeltaTime / SelectSec;
            foreach (Entry entry in entries)
            {
                float target = entry.Def.Id == Selected ? 1f : 0f;
                if (!Mathf.Approximately(entry.Sel, target))
                {
                    entry.Sel = Mathf.MoveTowards(entry.Sel, target, delta);
                    ApplyLook(entry);
                }
            }
        }

        // Forwards mouse-wheel scrolling over the strip to its column.
        private class WheelRelay : MonoBehaviour, IScrollHandler
        {
            public IconColumn Column;

            public void OnScroll(PointerEventData eventData)
            {
                if (Column != null && eventData != null)
                {
                    Column.OnWheel(eventData.scrollDelta.y);
                }
            }
        }
    }
}
