/*
 * Shows a back-face list of header and body rows on a panel of pooled text and icon slots,
 * scrolling by whole rows through a smoothed fractional offset. The constructor sizes everything
 * from the face bounds, creates the slots and an optional scroll bar, then runs Layout once.
 * Callers move scrollTarget with ScrollBy or ResetToTop and call Tick every frame. Tick eases
 * scroll toward the target and reruns Layout, which rebinds only the slots whose line changed,
 * positions the rows, fades rows that are partly clipped and places the thumb. LoadIcons fills
 * icons asynchronously and forces the affected slots to rebind, and Dispose drops references so
 * later calls return early.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI;

/// The back face's line list: header + rows, clipped to the face and
/// scrolled in whole rows via the scroll target.
internal sealed class CardBackList
{
    internal Transform Panel { get; private set; }
    internal List<CardBackLine> Lines { get { return lines; } }
    internal int VisibleRows { get; private set; }
    internal float Scroll { get { return scroll; } }
    /// <summary>
    /// The largest whole-row offset: with 12 lines and 8 visible rows it is 4. It is never
    /// negative, and it is 0 after Dispose.
    /// </summary>
    internal int MaxScroll { get { return lines == null ? 0 : Mathf.Max(0, lines.Count - VisibleRows); } }

    private PreviewRig rig;
    private List<CardBackLine> lines;

    /// <summary>
    /// Derived once from the face size in the constructor; every position is in the panel's local
    /// space.
    /// </summary>
    private readonly float rowH, boxW, boxH, topY, textRight, indent;
    private readonly SpriteRenderer barTrack, barThumb;
    private readonly List<RowSlot> slots = new List<RowSlot>();

    /// <summary>
    /// Whole-row destination set by ScrollBy and ResetToTop; scroll eases toward it in Tick.
    /// </summary>
    private int scrollTarget;
    /// <summary>
    /// Current fractional offset: its integer part is the first bound line, and its fraction lifts
    /// every row by that share of a row.
    /// </summary>
    private float scroll;
    private bool laidOut; // false until the first prime: the open transition must reveal real content

    private const float RowHeightFrac = 0.10625f; // 17px of back-face height (160px)
    private const float RowFontFrac = 0.6f;
    private const float TopFrac = 0.48874998f;    //  78px
    private const float BottomFrac = -0.3825f;    // -61px
    private const float RowIndentFrac = 0.05f;    //   8px
    private const float RowIconGapFrac = 0.25f;   // 4px text offset past the icon box
    private const float RowMinFontScale = 0.7f;   // palette scale never dips below this
    private const float TextBarGapFrac = 0.012f;  //   2px clearance before the bar
    private const float BarWidthFrac = 0.014f;    //   2px
    private const float BarOffsetFrac = 0.035f;   //   6px gap after the box
    /// <summary>
    /// Distance to the target below which Tick snaps scroll onto it and stops redoing the layout.
    /// </summary>
    private const float ScrollSettle = 0.002f;

    private static readonly Color BodyColor = new Color(0.88f, 0.89f, 0.92f, 1f);
    private static readonly Color HeaderColor = Color.white;
    private static readonly Color BarTrackColor = new Color(1f, 1f, 1f, 0.14f);
    private static readonly Color BarThumbColor = new Color(1f, 1f, 1f, 0.6f);

    internal CardBackList(PreviewRig rig, Transform overlay, Bounds face, Vector3 panelPos,
        Quaternion panelRotation, float boxWidthFrac, List<CardBackLine> lines)
    {
        this.rig = rig;
        this.lines = lines;

        float faceH = face.size.y, faceW = face.size.x;
        this.rowH = faceH * RowHeightFrac;
        this.boxW = faceW * boxWidthFrac;
        this.indent = faceW * RowIndentFrac;
        this.topY = faceH * TopFrac;

        // The face height cancels out: 0.87125 / 0.10625 = 8.2, so VisibleRows is 8. The 0.001
        // keeps float error from pushing an exact quotient below its integer, and Max keeps at
        // least one row.
        VisibleRows = Mathf.Max(1, Mathf.FloorToInt((faceH * (TopFrac - BottomFrac)) / rowH + 0.001f));
        // The box holds a whole number of rows, so it ends slightly above the bottom fraction: 8
        // rows span 0.85 of the face height, not 0.87125.
        boxH = VisibleRows * rowH;
        bool scrollable = lines.Count > VisibleRows;
        // Bar sits just past the text box; text stops before the bar's left edge.
        float barX = boxW * 0.5f + faceW * BarOffsetFrac;
        // The right limit of the text is the bar's centre minus half the bar width and the
        // clearance gap.
        textRight = barX - faceW * (TextBarGapFrac + BarWidthFrac * 0.5f);

        var panel = new GameObject("BackPanel").transform;
        panel.SetParent(overlay, false);
        panel.gameObject.layer = 22;
        panel.position = panelPos;
        panel.localRotation = panelRotation;
        Panel = panel;

        // One extra slot lets the scroll offset show the next row partially before it
        // snaps in (gradient fade-in).
        int slotCount = scrollable ? VisibleRows + 1 : lines.Count;
        float fontSize = rowH * RowFontFrac * 10f; // text-line units => world units
        for (int i = 0; i < slotCount; i++)
        {
            var text = rig.AddText(panel, "BackRow" + i, "", BodyColor, panel.position,
                boxW, rowH, TextAlignmentOptions.Left, false);
            // Auto sizing shrinks long text down to 70% of the row font before the ellipsis cuts
            // it off.
            text.enableAutoSizing = true;
            text.fontSizeMax = fontSize;
            text.fontSizeMin = fontSize * RowMinFontScale;
            text.fontSize = fontSize;
            text.overflowMode = TextOverflowModes.Ellipsis; // degrade single-line, never wrap
            text.transform.localRotation = Quaternion.identity; // panel stands the rows up

            var icon = rig.AddSprite(panel, "BackRowIcon" + i, panel.position, rowH, rowH, Color.white);
            icon.transform.localRotation = Quaternion.identity;
            // Icons start hidden; BindRow enables one only when its line has a sprite.
            icon.enabled = false;

            slots.Add(new RowSlot { Text = text, Icon = icon });
        }

        if (scrollable)
        {
            float barW = faceW * BarWidthFrac;
            barTrack = rig.AddSprite(panel, "BackBarTrack", panel.position, barW, boxH, BarTrackColor);
            barTrack.sprite = rig.SolidSprite();
            barTrack.transform.localRotation = Quaternion.identity;
            // The track is centred on the text box, so its top meets topY and it spans exactly
            // boxH.
            barTrack.transform.localPosition = new Vector3(barX, topY - boxH * 0.5f, 0f);
            barTrack.transform.localScale = new Vector3(barW, boxH, 1f);

            // The thumb's final height and position are set by Layout on every pass.
            barThumb = rig.AddSprite(panel, "BackBarThumb", panel.position, barW, boxH, BarThumbColor);
            barThumb.sprite = rig.SolidSprite();
            barThumb.transform.localRotation = Quaternion.identity;
            barThumb.sortingOrder = barTrack.sortingOrder + 1; // thumb over track
        }

        // The first layout binds every slot and sets laidOut, which Tick checks before it settles.
        Layout();
    }

    internal void LoadIcons()
    {
        var shown = lines; // bail if the stage rebuilds before a portrait lands
        foreach (var line in shown)
        {
            if (line.Icon == null && line.IconLoader != null)
            {
                var captured = line;
                // Each loader gets a callback that stores the sprite on its line; the callback may
                // run at any later time.
                captured.IconLoader(sprite =>
                {
                    if (sprite == null || !ReferenceEquals(lines, shown)) return; // stage rebuilt: stale now
                    captured.Icon = sprite;
                    // Setting Line to -1 makes the next Layout see a mismatch and rebind, so a
                    // slot already showing this line picks up the new icon.
                    foreach (var slot in slots) if (slot.Line >= 0 &&
                        slot.Line < shown.Count && ReferenceEquals(shown[slot.Line], captured))
                        slot.Line = -1; // force rebind
                    Layout();
                });
            }
        }
    }

    /// Recompute every row from the current scroll offset; scrolling just moves the target.
    internal void Layout()
    {
        if (Panel == null || lines == null) return;
        int firstLine = Mathf.FloorToInt(scroll);
        float fractional = scroll - firstLine;

        float topY = this.topY;
        float leftX = -boxW * 0.5f;
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            int lineIndex = firstLine + i;
            if (lineIndex != slot.Line) BindRow(slot, lineIndex);

            // With fractional 0.4, slot 0's band starts 0.4 row above the box top and is partly
            // clipped.
            float bandTop = topY - rowH * (i - fractional);
            float bandBottom = bandTop - rowH;

            // Fade is the share of the band inside the box, rescaled so half visible gives 0 and
            // fully visible gives 1. A band 0.4 clipped is 0.6 visible, so (0.6 - 0.5) * 2 = 0.2
            // alpha.
            float fade = Mathf.Clamp01(((Mathf.Min(bandTop, topY) -
                Mathf.Max(bandBottom, topY - boxH)) / rowH - 0.5f) * 2f);
            float localY = bandTop - rowH * 0.5f;

            // Slots past the last line, such as the extra scroll slot at the end, get null data
            // and show empty text with a hidden icon.
            CardBackLine line = lineIndex >= 0 && lineIndex < lines.Count ? lines[lineIndex] : null;
            // Headers start flush left; body rows are indented.
            float x = leftX + (line != null && !line.Header ? indent : 0f);
            if (line != null && line.HasIcon)
            {
                float icon = rowH * 0.85f;
                slot.Icon.transform.localPosition = new Vector3(x + icon * 0.5f, localY, 0f);
                x += icon + rowH * RowIconGapFrac;
            }
            // Text fills from x to textRight; the tiny floor keeps the width positive when an icon
            // pushes x past the limit.
            float textW = Mathf.Max(0.0001f, textRight - x);
            slot.Text.rectTransform.sizeDelta = new Vector2(textW, rowH);
            slot.Text.transform.localPosition = new Vector3(x + textW * 0.5f, localY, 0f);

            // The base colours are kept on the slot, so the fade scales alpha afresh each pass
            // instead of compounding.
            slot.Text.color = new Color(slot.TextColor.r, slot.TextColor.g, slot.TextColor.b, slot.TextColor.a * fade);
            slot.Icon.color = new Color(slot.IconColor.r, slot.IconColor.g, slot.IconColor.b, slot.IconColor.a * fade);
        }

        if (barThumb != null && lines.Count > 0)
        {
            // The thumb's share of the track is the visible share of the lines: 8 of 16 lines
            // gives half the box.
            float thumbH = boxH * VisibleRows / lines.Count;
            float travel = MaxScroll > 0 ? scroll / MaxScroll : 0f;
            // At travel 0 the thumb's top meets topY; at 1 its bottom meets the box bottom.
            float thumbTop = topY - thumbH * 0.5f - (boxH - thumbH) * travel;
            barThumb.transform.localPosition = new Vector3(barTrack.transform.localPosition.x, thumbTop, 0f);
            barThumb.transform.localScale = new Vector3(barTrack.transform.localScale.x, thumbH, 1f);
        }

        laidOut = true;
        if (rig != null) rig.Invalidate();
    }

    private void BindRow(RowSlot slot, int line)
    {
        slot.Line = line;
        CardBackLine data = line >= 0 && line < lines.Count ? lines[line] : null;
        slot.Text.text = data != null && data.Text != null ? data.Text : "";
        slot.Text.fontStyle = data != null && data.Header ? FontStyles.Bold : FontStyles.Normal;
        // A per-line Color takes precedence; otherwise headers are white and body rows light grey,
        // and empty slots use the body colour.
        slot.TextColor = data != null ? data.Color ?? (data.Header ? HeaderColor : BodyColor) : BodyColor;
        Sprite icon = data != null ? data.Icon : null;
        slot.Icon.sprite = icon;
        slot.Icon.enabled = icon != null;
        slot.IconColor = data != null && data.IconColor.HasValue ? data.IconColor.Value : Color.white;
        if (icon != null)
        {
            float iconSize = rowH * 0.85f;
            // The sprite is fitted into a square 0.85 of the row height, the same size Layout uses
            // to place the icon and offset the text.
            PreviewRig.FitSprite(slot.Icon, iconSize, iconSize);
        }
    }

    internal void Tick(float k)
    {
        if (Panel == null) return;
        // Returns early once settled, but never before the first layout has run.
        if (Mathf.Abs(scroll - scrollTarget) <= ScrollSettle && laidOut) return;
        // k is the per-call easing fraction: with k 0.2, moving from 0 toward target 3 puts scroll
        // at 0.6.
        scroll = Mathf.Lerp(scroll, scrollTarget, k);
        if (Mathf.Abs(scroll - scrollTarget) <= ScrollSettle) scroll = scrollTarget;
        Layout();
    }

    /// True when the list consumed the delta (more content that way).
    internal bool ScrollBy(int delta)
    {
        // Returns false when every line fits or after Dispose, so the caller can send the delta
        // elsewhere.
        if (Panel == null || MaxScroll == 0) return false;
        // The target is clamped, so extra scrolling at either end is consumed but changes nothing.
        scrollTarget = Mathf.Clamp(scrollTarget + delta, 0, MaxScroll);
        return true;
    }

    /// Instant snap to the list top.
    internal void ResetToTop()
    {
        if (Panel == null || (scrollTarget == 0 && scroll == 0f)) return;
        scrollTarget = 0;
        scroll = 0f;
        Layout();
    }

    internal void Dispose()
    {
        // Clearing Panel and lines makes Layout, Tick, ScrollBy and ResetToTop return early, and
        // any pending icon callback sees a changed list and drops its sprite.
        Panel = null;
        lines = null;
        slots.Clear();
        rig = null;
    }

    private class RowSlot
    {
        public TextMeshPro Text;
        public SpriteRenderer Icon;
        /// <summary>
        /// -1 means unbound, so the first Layout always binds the slot; LoadIcons also sets it to
        /// force a rebind.
        /// </summary>
        public int Line = -1;
        /// <summary>
        /// Colours before the fade; Layout derives the displayed alpha from these on every pass.
        /// </summary>
        public Color TextColor;
        public Color IconColor;
    }
}
