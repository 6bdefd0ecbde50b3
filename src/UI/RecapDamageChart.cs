/*
 * Builds and runs a damage bar chart that scrolls sideways inside a given crop area. Build creates
 * the plot and its alpha-grouped layers, the grid and heading, and one Bar per damage entry.
 * Layout then places the columns from the Scroller's position, and DrawBars sizes them. The host
 * reveals layers through SetPart and SetBars, then calls Tick every frame: Tick turns wheel and
 * drag input into Scroller moves, lays the columns out again, eases hover and tooltip, and
 * redraws. Layout must run before DrawBars each time, because it sets every bar's Visible flag and
 * position; a tooltip appears only after BuildTooltip has been given an overlay.
 */
using System.Collections.Generic;
using System.Globalization;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>One column per damage source, scrolled horizontally with slot snap, rubber-band limits
    /// and flick-carry. Bar height is damage / scale max; where the source is a unit its bar takes that
    /// unit's faction colour and its icon goes under the column, otherwise the source's art or name.
    /// Columns are clipped against the plot by <see cref="RecapEdgeClip"/>, which fades them near each
    /// side. Each <see cref="RecapStep"/> layer is revealed by its group alpha.</summary>
    public sealed class RecapDamageChart
    {
        /// <param name="parent">The screen's crop area; every layer goes under it.</param>
        public static RecapDamageChart Build(RectTransform parent, IList<BattleStats.DamageEntry> entries, float visible)
        {
            var chart = new RecapDamageChart();
            // Visible is raised to at least one column, so the slot width plotW / slots can
            // neither divide by zero nor exceed the plot; a request for 0.5 columns gives one
            // column spanning the full width.
            chart.BuildInto(parent, entries, Mathf.Max(1f, visible));
            return chart;
        }

        public RectTransform Plot => plot;
        public Rect HeaderBox { get; private set; }
        public Rect ContentBox { get; private set; }
        public IList<Bar> Bars => bars;
        public int Hovered => hovered;
        public string TooltipText => tooltip != null ? tooltip.Text : null;
        public float ScaleMax => scaleMax;
        public float Visible => visible;
        /// <summary>
        /// Scroll values are in columns, not pixels: Pos is the eased current position, Target is
        /// where it settles, and Max is the last allowed first-column index.
        /// </summary>
        public float ScrollPos => scroll.Pos;
        public float ScrollTarget => scroll.Target;
        public float ScrollMax => scroll.Max;

        private void BuildInto(RectTransform parent, IList<BattleStats.DamageEntry> entries, float slots)
        {
            // Kept for the pointer test, so hover and drag react only while the mouse is over the
            // crop area.
            area = parent;

            plot = new GameObject("RecapChart", typeof(RectTransform)).GetComponent<RectTransform>();
            plot.SetParent(parent, false);
            // Centre anchors and pivot make PlotCentre an offset from the middle of the crop area.
            plot.pivot = plot.anchorMax = plot.anchorMin = new Vector2(0.5f, 0.5f);
            plot.anchoredPosition = T.PlotCentre;
            plot.sizeDelta = T.PlotSize;

            // Creation order is draw order: grid under bars, axes over bars, icons on top. Only
            // bars and icons pass through Clipped, so the grid and axes are never masked at the
            // sides; every layer starts at alpha 0.
            var grid = Part(plot, RecapStep.Grid);
            var bars = Clipped(Part(plot, RecapStep.Bars));
            var axes = Part(plot, RecapStep.Axes);
            var icons = Clipped(Part(plot, RecapStep.Icons));
            // The shared edge frame measures against the plot, so every RecapEdgeClip added later
            // fades relative to the same rectangle.
            edge.Plot = plot;

            // Finds the largest damage; an empty list or all-zero damage leaves 0, which NiceScale
            // turns into a scale of 100.
            float max = 0f;
            foreach (var entry in entries)
                max = Mathf.Max(max, entry.Damage);
            scaleMax = NiceScale(max, out float step);

            float plotW = T.PlotSize.x;
            float plotH = T.PlotSize.y;
            // One gridline per tick from the first step up to scaleMax. The half-step slack
            // absorbs float drift in the summed t, so the top line is kept: scaleMax 500 with step
            // 100 draws lines at 20%, 40% … 100% of plot height. No line is drawn at 0, where the
            // X axis sits.
            for (float t = step; t <= scaleMax + step * 0.5f; t += step)
                Line(grid, "Grid", new Vector2(0f, t / scaleMax * plotH), new Vector2(plotW, T.GridWidth),
                     T.GridColor, new Vector2(0f, 0.5f));
            // Place anchors at the bottom-left, and the left-middle pivot centres the line's
            // thickness on the floor.
            Line(axes, "AxisX", new Vector2(0f, 0f), new Vector2(plotW, T.AxisWidth), T.AxisColor, new Vector2(0f, 0.5f));

            // Chart heading sits above the plot, over a rule the plot's full width.
            float ruleY = plotH + T.ChartHeadingClearance;
            // The rule sits ChartHeadingClearance above the top of the plot; the content and
            // header boxes below split at this height.
            Line(axes, "HeadingRule", new Vector2(0f, ruleY), new Vector2(plotW, T.AxisWidth),
                 T.AxisColor, new Vector2(0f, 0.5f));

            var heading = UiFactory.CreateText(axes, "Heading", HeadingText, T.ChartTitleFontSize,
                                               Vector2.zero, new Vector2(plotW, T.ChartTitleHeight),
                                               TextAlignmentOptions.MidlineLeft);
            heading.enableWordWrapping = false;
            heading.color = T.ChartTitleColor;
            // Zero pivot puts the heading's bottom-left corner ChartRuleGap above the rule.
            Place(heading.rectTransform, new Vector2(0f, ruleY + T.ChartRuleGap), Vector2.zero);

            visible = slots;
            // Pixel width of one column; Scroller uses it to turn pointer pixels into column
            // units.
            slot = plotW / slots;
            scroll.Spacing = slot;
            // With 12 entries and 5 visible, Max is 7, so at Pos 7 the last column meets the right
            // edge; with fewer entries than slots Max is 0 and nothing scrolls.
            scroll.Max = Mathf.Max(0f, entries.Count - slots);
            // The bar takes BarFrac of its slot but never more than MaxBarWidth, leaving a gap
            // between columns.
            barWidth = Mathf.Min(slot * T.BarFrac, T.MaxBarWidth);

            // Icons under the columns, sized against the column width.
            float iconSize = Mathf.Min(T.MaxIconSize, slot * T.IconSlotFrac);

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // The display name used for object names, the text label and the tooltip.
                string source = BattleStats.SourceName(entry);
                // Unit sources take their faction colour, others a colour from SourceColors by
                // label. Height is the full-growth pixel height, e.g. 340 damage on a scale of 500
                // in a 300 px plot gives 204 px; negative damage clamps to 0.
                var bar = new Bar
                {
                    Blueprint = entry.Blueprint,
                    Index = i,
                    Source = source,
                    Damage = entry.Damage,
                    Color = entry.IsUnit ? BarColor(entry.Blueprint) : SourceColor(entry.Label),
                    Height = Mathf.Max(0f, entry.Damage / scaleMax * plotH),
                };
                // Bar and icon each get a zero-size root in a separate clipped layer, so the two
                // layers reveal apart, while Layout moves both roots to the same x.
                bar.BarRoot = Root(bars, "Bar " + source, out bar.BarGroup);
                bar.IconRoot = Root(icons, "Icon " + source, out bar.IconGroup);

                // Zero height with a bottom-centre pivot: DrawBars grows the fill upward from the
                // floor by changing only its sizeDelta.
                bar.Fill = Line(bar.BarRoot, "Fill", Vector2.zero, new Vector2(barWidth, 0f), bar.Color, new Vector2(0.5f, 0f));
                // The clip fades this graphic near the plot's sides through the chart's shared
                // edge frame.
                AddClip(bar, bar.Fill.gameObject);

                // Starts empty and a slot wide; DrawBars writes the number and moves it above the
                // bar's current top every frame.
                bar.Value = UiFactory.CreateText(bar.BarRoot, "Value", "", T.ValueFontSize, Vector2.zero, new Vector2(slot, T.ValueHeight),
                                                 TextAlignmentOptions.Bottom);
                bar.Value.enableWordWrapping = false;
                bar.Value.color = T.ValueColor;
                Place(bar.Value.rectTransform, Vector2.zero, new Vector2(0.5f, 0f));

                // Three cases for the mark under a column: the unit's own icon, art for a known
                // non-unit label, or the source name as text. Icons are edge-faded by clips; the
                // text label fades through mask softness instead.
                if (entry.IsUnit)
                {
                    bar.Icon = UiFactory.CreateIcon(bar.IconRoot, "Icon", iconSize, CardChoices.IconLoader(entry.Blueprint), true);
                    // Top-centre pivot placed IconGap below the floor, so the icon hangs under the
                    // axis line.
                    Place(bar.Icon.rectTransform, new Vector2(0f, -T.IconGap), new Vector2(0.5f, 1f));
                    AddClip(bar, bar.Icon.gameObject);
                }
                else if (SourceIcon(entry.Label) != null)
                {
                    // SourceIcon is asked twice here; both calls look up the same static entry.
                    bar.Icon = UiFactory.CreateIcon(bar.IconRoot, "Icon", iconSize, SourceIcon(entry.Label).Loader(), true);
                    Place(bar.Icon.rectTransform, new Vector2(0f, -T.IconGap), new Vector2(0.5f, 1f));
                    AddClip(bar, bar.Icon.gameObject);
                }
                else
                {
                    // Sources without art: letter them small in place of an icon.
                    bar.Label = UiFactory.CreateText(bar.IconRoot, "Label", source, T.SourceLabelFontSize,
                                                     Vector2.zero, new Vector2(slot - 8f, T.SourceLabelHeight), TextAlignmentOptions.Top);
                    // Wrapped; autosize steps the size down for words that will not fit at all.
                    bar.Label.enableWordWrapping = true;
                    // Auto-size works between SourceLabelMinFontSize and the normal label size, so
                    // long single words shrink instead of spilling out of the slot.
                    bar.Label.enableAutoSizing = true;
                    bar.Label.fontSizeMin = T.SourceLabelMinFontSize;
                    bar.Label.fontSizeMax = T.SourceLabelFontSize;
                    bar.Label.color = T.LabelColor;
                    Place(bar.Label.rectTransform, new Vector2(0f, -T.IconGap), new Vector2(0.5f, 1f));
                }
                this.bars.Add(bar);
            }

            // How far the hanging column extends below the bottom rule.
            float hang = 0f;
            // The deepest mark decides how far content reaches below the floor: iconSize for
            // icons, SourceLabelHeight for text labels.
            foreach (var bar in this.bars)
                hang = Mathf.Max(hang, bar.Icon != null ? iconSize : T.SourceLabelHeight);
            // An empty chart still reserves icon room, so its content box keeps a usable size.
            if (this.bars.Count == 0)
                hang = iconSize;

            // Bottom-left corner of the plot, with the plot's centre as the origin; both boxes
            // below use these coordinates.
            var origin = new Vector2(-plotW * 0.5f, -plotH * 0.5f);
            // ContentBox runs from the bottom of the hanging marks up to the heading rule;
            // HeaderBox runs from the rule to the top of the heading text.
            ContentBox = Rect.MinMaxRect(origin.x, origin.y - T.IconGap - hang, origin.x + plotW, origin.y + ruleY);
            HeaderBox = Rect.MinMaxRect(origin.x, origin.y + ruleY, origin.x + plotW, origin.y + ruleY + T.ChartRuleGap + T.ChartTitleHeight);

            // Places the columns and draws them at zero growth, so everything is positioned before
            // any layer is revealed.
            Layout();
            DrawBars();
        }

        /// <summary>An alpha-grouped child of the plot, hidden at first and ignoring pointer input.</summary>
        private RectTransform Part(RectTransform parent, RecapStep step)
        {
            // Named after its step; a second Part for the same step would replace the first in
            // parts.
            var go = new GameObject(step.ToString(), typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            UiFactory.Stretch(rt);
            var group = go.GetComponent<CanvasGroup>();
            // Hidden until SetPart raises it; the layer never takes pointer input, because hover
            // comes from a manual hit test.
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            parts[step] = group;
            return rt;
        }

        /// <summary>A RectMask2D under the layer that clips the columns sideways only, with a host
        /// for the columns that keeps the layer's own extent.</summary>
        private static RectTransform Clipped(RectTransform layer)
        {
            // The mask stretches over the layer and then reaches ClipReach further up and down, so
            // the RectMask2D only cuts at the plot's left and right edges.
            var mask = new GameObject("EdgeClip", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            mask.SetParent(layer, false);
            mask.anchorMin = Vector2.zero;
            mask.anchorMax = Vector2.one;
            // Bars grow upward; clip only sideways so tall bars aren't cut at the top.
            mask.offsetMin = new Vector2(0f, -ClipReach);
            mask.offsetMax = new Vector2(0f, ClipReach);
            var host = new GameObject("Columns", typeof(RectTransform)).GetComponent<RectTransform>();
            host.SetParent(mask, false);
            host.anchorMin = Vector2.zero;
            host.anchorMax = Vector2.one;
            // The host shrinks back by the same amount, matching the layer's own extent, so
            // columns measure from the plot's floor and left edge.
            host.offsetMin = new Vector2(0f, ClipReach);
            host.offsetMax = new Vector2(0f, -ClipReach);
            return host;
        }

        private void AddClip(Bar bar, GameObject go)
        {
            // Every clip shares one edge frame, so a single Layout update of the frame moves all
            // the fades together.
            var clip = go.AddComponent<RecapEdgeClip>();
            clip.Edge = edge;
            bar.Clips.Add(clip);
        }

        private static RectTransform Root(RectTransform layer, string name, out CanvasGroup group)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(layer, false);
            var rt = go.GetComponent<RectTransform>();
            // Anchored at the layer's bottom-left with zero size, so the anchoredPosition (x, 0)
            // set in Layout means x pixels from the plot's left edge, on the floor.
            Place(rt, Vector2.zero, new Vector2(0.5f, 0.5f));
            rt.sizeDelta = Vector2.zero;
            group = go.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            return rt;
        }

        private static Image Line(RectTransform parent, string name, Vector2 pos, Vector2 size, Color color, Vector2 pivot)
        {
            // A flat coloured image; gridlines, axis, rule and bar fills are all built this way.
            var image = UiFactory.CreateImage(parent, name, null, color, false, false);
            var rt = image.rectTransform;
            Place(rt, pos, pivot);
            rt.sizeDelta = size;
            return image;
        }

        private static void Place(RectTransform rt, Vector2 pos, Vector2 pivot)
        {
            // Both anchors at the parent's bottom-left, so pos is an offset from that corner
            // wherever the pivot is.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
        }

        public void SetPart(RecapStep step, float alpha)
        {
            // Steps that were never built, or whose group was destroyed, are ignored.
            if (parts.TryGetValue(step, out var group) && group != null)
                group.alpha = alpha;
        }

        public float PartAlpha(RecapStep step)
            => parts.TryGetValue(step, out var group) && group != null ? group.alpha : 0f;

        /// <summary>0..1 reveal of every bar.</summary>
        public void SetBars(float p)
        {
            // Recorded so that once the reveal reaches 1, Tick keeps growing columns that scroll
            // into view later.
            barsProgress = p;
            // The bars layer is fully shown as soon as progress passes 0; each bar's growth does
            // the actual reveal.
            SetPart(RecapStep.Bars, p > 0f ? 1f : 0f);
            if (p <= 0f)
            {
                // Progress 0 resets growth on every bar, hidden ones included, so the reveal can
                // start over.
                foreach (var bar in bars)
                    bar.Grow = 0f;
            }
            else
            {
                float sec = Mathf.Max(0.001f, T.GrowSec);
                // Total reveal time is the stagger for every on-screen column after the first,
                // plus one bar's growth. With 5 visible, 0.1 s stagger and 0.5 s growth, the total
                // is 0.9 s.
                float total = T.GrowStaggerSec * Mathf.Max(0f, Mathf.Ceil(visible) - 1f) + sec;
                for (int i = 0; i < bars.Count; i++)
                {
                    var bar = bars[i];
                    if (!bar.Visible)
                        continue;
                    // Index counts from the first column in view, so the stagger always starts at
                    // the left edge; columns already scrolled past clamp to 0.
                    float localIndex = Mathf.Max(0f, i - scroll.Pos);
                    // At p = 0.5 with the numbers above, 0.45 s has passed, and the column at
                    // local index 2 is at (0.45 − 0.2) / 0.5 = 0.5 of its growth.
                    float grow = p >= 1f ? 1f : Mathf.Clamp01((p * total - localIndex * T.GrowStaggerSec) / sec);
                    // Growth only rises, so a lower p never shrinks bars that have already grown;
                    // hidden bars keep whatever growth they had.
                    if (grow > bar.Grow)
                        bar.Grow = grow;
                }
            }
            DrawBars();
        }

        /// <param name="interactive">Hover and drag only while this is true.</param>
        public void Tick(float dt, bool interactive)
        {
            // Caps dt at 0.1 s so a stalled frame cannot throw the scroll, fades or growth forward
            // in one jump.
            dt = Mathf.Min(dt, 0.1f);

            // Wheel and press count only while the pointer is over the crop area.
            if (interactive && PointerX(out float px))
            {
                float wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) > 0.01f)
                    scroll.Step(wheel > 0f ? -1 : 1);

                if (Input.GetMouseButtonDown(0))
                    scroll.Press(px);
            }
            if (scroll.Pressed)
            {
                // Release comes when the button is let go or when interactivity ends mid-drag;
                // both land the carousel with its carry.
                if (!interactive || !Input.GetMouseButton(0))
                    scroll.Release();
                else if (PointerX(out px))
                    scroll.Track(px, dt);
            }
            else
            {
                // Easing runs only when the carousel isn't held.
                scroll.Settle(dt);
            }

            // Layout after the scroll update, so the hit test and drawing both use this frame's
            // positions and edge alphas.
            Layout();

            UpdateHover(dt, interactive);

            // Once the reveal is done, columns scrolled into view grow in on their own.
            if (barsProgress >= 1f)
            {
                foreach (var bar in bars)
                {
                    if (bar.Visible && bar.Grow < 1f)
                        bar.Grow = Mathf.MoveTowards(bar.Grow, 1f, dt / Mathf.Max(0.001f, T.GrowSec));
                }
            }
            DrawBars();
        }

        private bool PointerX(out float x)
        {
            // x is in plot pixels from the plot's left edge, the same frame as the column centres.
            bool over = Pointer(out var p);
            x = p.x;
            return over;
        }

        private bool Pointer(out Vector2 p)
        {
            p = Vector2.zero;
            // No pointer without a mouse, or before Build has set the area and plot.
            if (!Input.mousePresent || area == null || plot == null)
                return false;
            // A null camera makes these screen-point tests treat the canvas as screen-space
            // overlay.
            if (!RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition, null))
                return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(plot, Input.mousePosition, null, out var local))
                return false;
            // The point can lie outside the plot while still inside the crop area, so x and y may
            // be negative or beyond the plot size.
            p = local - plot.rect.min;   // x: sideways by the width; y: height above the floor
            return true;
        }

        /// <summary>Eases each bar's hover and hover-shader fade toward the bar under the pointer and
        /// feeds the tooltip.</summary>
        private void UpdateHover(float dt, bool interactive)
        {
            // No hover during a press, so a drag neither lights bars nor shows the tooltip.
            int over = interactive && !scroll.Pressed ? PointerHover() : -1;
            hovered = over;
            for (int i = 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                bool on = i == over;
                // Every bar eases toward 1 when it is the one under the pointer and toward 0
                // otherwise, so one bar can fade out while another fades in.
                bar.Hover = Toward(bar.Hover, on, T.HoverGrowSec, dt);
                // The shader fade only rises when HoverShaderOn is set; otherwise it decays to 0.
                bar.ShaderFade = Toward(bar.ShaderFade, on && T.HoverShaderOn, T.HoverShaderFadeSec, dt);
            }
            if (tooltip != null)
                tooltip.Tick(dt, over >= 0 ? bars[over] : null, false);
        }

        /// <summary>The visible bar whose padded footprint the cursor is over, or -1.</summary>
        private int PointerHover()
        {
            if (!Pointer(out var p))
                return -1;
            float pad = T.HoverHitPad;
            int best = -1;
            float bestDx = float.MaxValue;
            for (int i = 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                // Columns faded below half at the edges can't be hovered.
                if (!bar.Visible || bar.EdgeAlpha < 0.5f)
                    continue;
                // Measures the drawn fill, so a bar already hover-scaled is also easier to keep
                // hold of.
                var size = bar.Fill.rectTransform.sizeDelta;
                float dx = Mathf.Abs(p.x - bar.BarRoot.anchoredPosition.x);
                // With a 40 px bar and 6 px pad, the pointer must be within 26 px of the column
                // centre.
                if (dx > size.x * 0.5f + pad)
                    continue;
                // Vertically the hit runs from pad below the floor to the bar top plus pad, at
                // least HoverMinHitHeight, so short or unrevealed bars still respond.
                if (p.y < -pad || p.y > Mathf.Max(size.y, T.HoverMinHitHeight) + pad)
                    continue;
                // Where padded footprints overlap, the column whose centre is nearest wins.
                if (dx < bestDx)
                {
                    best = i;
                    bestDx = dx;
                }
            }
            return best;
        }

        private static float Toward(float v, bool on, Vector2 sec, float dt)
        {
            float duration = on ? sec.x : sec.y;
            // sec.x times the rise, sec.y the fall; a duration of 0.0001 s or less jumps in one
            // frame. With sec.x 0.2 and dt 0.05, it rises 0.25 per frame and is full in four
            // frames.
            return Mathf.MoveTowards(v, on ? 1f : 0f, duration > 0.0001f ? dt / duration : 1f);
        }

        /// <summary>The bar's shader layer over its fill: shown and faded in while the pointer rests on
        /// the bar, hidden otherwise. It is built on first use.</summary>
        private void DrawHoverShader(Bar bar)
        {
            // Peak opacity comes from tuning, scaled by the eased fade.
            float alpha = Mathf.Clamp01(T.HoverShaderOpacity) * Ease.OutCubic(Mathf.Clamp01(bar.ShaderFade));
            bool on = alpha > 0.001f;
            // The layer is built only the first time it would show, so bars never hovered never
            // create one.
            if (on && bar.HoverGroup == null)
                BuildHoverShader(bar);
            // Without a material no layer is made; the material lookup itself has already run
            // once, so later calls only retry the cheap checks.
            if (bar.HoverGroup == null)
                return;
            // The layer is deactivated at zero alpha rather than left drawing invisibly.
            if (bar.HoverGroup.gameObject.activeSelf != on)
                bar.HoverGroup.gameObject.SetActive(on);
            bar.HoverGroup.alpha = alpha;
        }

        private void BuildHoverShader(Bar bar)
        {
            // The material lookup runs once per chart, even when it finds nothing.
            if (!hoverLooked)
            {
                hoverLooked = true;
                hoverMaterial = RecapScreen.HeaderMaterial(out LowPolyTheme.Style style);
                hoverBase = style.Settings;
            }
            if (hoverMaterial == null)
                return;
            var go = new GameObject("HoverShader", typeof(RectTransform), typeof(CanvasGroup));
            // As a stretched child of the fill, the layer follows the fill's size while it grows
            // and hover-scales.
            go.transform.SetParent(bar.Fill.rectTransform, false);
            UiFactory.Stretch((RectTransform)go.transform);
            bar.HoverGroup = go.GetComponent<CanvasGroup>();
            bar.HoverGroup.alpha = 0f;
            bar.HoverGroup.blocksRaycasts = false;
            bar.HoverGroup.interactable = false;
            bar.HoverSurface = LowPolySurface.Create(go.transform, hoverMaterial, HoverShaderSettings(bar));
            // The surface is edge-faded like the fill it covers.
            if (bar.HoverSurface != null)
                AddClip(bar, bar.HoverSurface.gameObject);
        }

        /// <summary>The screen's header settings, keyed to this bar's own hue and seeded by its index,
        /// with no reveal animation.</summary>
        private LowPolyMaterial.Settings HoverShaderSettings(Bar bar)
        {
            // Starts from the header's settings when the lookup found them, else from the material
            // defaults.
            var s = hoverBase != null ? hoverBase.Clone() : LowPolyMaterial.Settings.Defaults();
            // Hue follows the bar; saturation and brightness are the bar's own scaled by tuning
            // and clamped to 0..1.
            Color.RGBToHSV(bar.Color, out float hue, out float sat, out float val);
            s.Hue = hue;
            s.Saturation = Mathf.Clamp01(sat * T.HoverShaderSaturation);
            s.Value = Mathf.Clamp01(val * T.HoverShaderValue);
            s.Opacity = 1f;
            s.CellSize = Mathf.Max(2f, T.HoverShaderCellSize);
            s.WarpStrength = T.HoverShaderWarpStrength;
            s.WarpSpeed = T.HoverShaderWarpSpeed;
            s.LightStrength = T.HoverShaderLightStrength;
            s.Relief = T.HoverShaderRelief;
            s.EdgeStrength = T.HoverShaderEdgeStrength;
            s.VertexSize = T.HoverShaderVertexSize;
            s.CursorStrength = T.HoverShaderCursorStrength;
            s.CursorRange = T.HoverShaderCursorRange;
            s.RevealSpeed = 0f;
            // Seeding by column index keeps neighbouring bars' patterns apart.
            s.Seed = bar.Index;
            return s;
        }

        /// <summary>Re-applies the chart's hover-shader settings to the surfaces already built.</summary>
        public void RefreshHoverShaders()
        {
            // Bars whose surface isn't built yet take the current settings when it is built.
            foreach (var bar in bars)
                if (bar.HoverSurface != null)
                    bar.HoverSurface.Apply(HoverShaderSettings(bar));
        }

        /// <summary>A small plate naming the hovered bar's source, built on the given overlay.</summary>
        public void BuildTooltip(RectTransform overlay)
        {
            // A null overlay leaves the chart without a tooltip; hover highlighting still works.
            if (overlay != null)
                tooltip = new Tooltip(overlay);
        }

        private void Layout()
        {
            // Slot times visible is the plot width taken at build time.
            float plotW = slot * visible;
            // Each fade zone is a share of the plot width, clamped to 0–50 %; 10 % of 600 px is 60
            // px.
            float emptyZone = Mathf.Clamp(T.EdgeFadeLeftPct, 0f, 50f) * 0.01f * plotW;
            float fullZone = Mathf.Clamp(T.EdgeFadeRightPct, 0f, 50f) * 0.01f * plotW;
            // A changed frame forces every visible column to refresh its clips and text softness,
            // even if it didn't move.
            bool layoutChanged = plotW != edge.Width || emptyZone != edge.Left || fullZone != edge.Right;
            edge.Width = plotW;
            edge.Left = emptyZone;
            edge.Right = fullZone;
            float half = slot * 0.5f;
            for (int i = 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                // Column centre in plot pixels: with slot 120 and Pos 2.5, column 3 sits at (3 −
                // 2.5 + 0.5) × 120 = 120.
                float x = (i - scroll.Pos + 0.5f) * slot;
                // A column counts as visible while any part of its slot overlaps the plot.
                bar.Visible = x + half > 0f && x - half < plotW;
                // Bar and icon roots switch together, and only when visibility changes.
                if (bar.BarRoot.gameObject.activeSelf != bar.Visible)
                {
                    bar.BarRoot.gameObject.SetActive(bar.Visible);
                    bar.IconRoot.gameObject.SetActive(bar.Visible);
                }
                // Hidden columns read edge alpha 0, which also keeps them out of the hover test.
                bar.EdgeAlpha = bar.Visible ? edge.FactorAt(x) : 0f;
                if (bar.Visible)
                {
                    var barPos = new Vector2(x, 0f);
                    var iconPos = new Vector2(x, 0f);
                    bar.IconRoot.anchoredPosition = iconPos;
                    bar.BarRoot.anchoredPosition = barPos;
                    // LastX starts as NaN, which never equals x, so the first pass always
                    // refreshes; after that only moved columns pay for clip and material updates.
                    if (layoutChanged || x != bar.LastX)
                    {
                        bar.LastX = x;
                        foreach (var clip in bar.Clips)
                            clip.Refresh();
                        // Columns left of centre use the left zone, the others the right; the
                        // softness is twice the zone width.
                        SetTextSoftness(bar, 2f * (x < plotW * 0.5f ? emptyZone : fullZone));
                    }
                }
            }
        }

        /// <summary>Text fades at the plot's edges through the font material's horizontal mask
        /// softness. Values and source names share this.</summary>
        private static readonly int MaskSoftnessXId = Shader.PropertyToID("_MaskSoftnessX");

        private static void SetTextSoftness(Bar bar, float softness)
        {
            // Skips identical values; the starting -1 forces the first write.
            if (softness == bar.TextSoftness)
                return;
            bar.TextSoftness = softness;
            // In TextMeshPro, fontMaterial gives each text its own material instance, so each
            // column keeps its own softness.
            if (bar.Value != null && bar.Value.fontMaterial != null)
                bar.Value.fontMaterial.SetFloat(MaskSoftnessXId, softness);
            if (bar.Label != null && bar.Label.fontMaterial != null)
                bar.Label.fontMaterial.SetFloat(MaskSoftnessXId, softness);
        }

        /// <summary>First whole column at the scroll target.</summary>
        private int FirstFullColumn() => Mathf.CeilToInt(scroll.Target - 0.001f);

        /// <summary>Sizes each visible bar by its ease-out-cubic growth and hover, and updates its value.</summary>
        private void DrawBars()
        {
            // Hidden columns are skipped and keep their last size until they scroll back in.
            foreach (var bar in bars)
            {
                if (!bar.Visible)
                    continue;
                float grow = Ease.OutCubic(Mathf.Clamp01(bar.Grow));
                float lift = Ease.OutCubic(Mathf.Clamp01(bar.Hover));
                // Hover lerps each axis from 1 to HoverScale; with HoverScale (1.1, 1.05) at full
                // lift, the bar is 10 % wider and 5 % taller.
                var scale = Vector2.LerpUnclamped(Vector2.one, T.HoverScale, lift);
                float height = bar.Height * grow * scale.y;
                bar.Fill.rectTransform.sizeDelta = new Vector2(barWidth * scale.x, height);
                // Runs every frame, so the hover shader keeps fading after the bar has finished
                // growing.
                DrawHoverShader(bar);
                // The value rides ValueGap above the drawn top, hover lift included.
                bar.Value.rectTransform.anchoredPosition = new Vector2(0f, height + T.ValueGap);

                // TMP rebuilds the mesh whenever text is set, so only changed strings are written.
                float value = bar.Damage * grow;
                // The number counts up with the eased growth; when growth stops, the value stops
                // changing and nothing is rewritten.
                if (value != bar.ValueShown)
                {
                    bar.ValueShown = value;
                    string text = Compact(value);
                    if (text != bar.ValueText)
                    {
                        bar.ValueText = text;
                        bar.Value.text = text;
                    }
                }
                // Uses raw growth, so the value is fully opaque once Grow reaches 0.25.
                bar.Value.alpha = Mathf.Clamp01(bar.Grow * 4f);
            }
        }

        /// <summary>Steps the carousel one slot per notch; positive notches step back.</summary>
        public void Wheel(int notches)
        {
            // Each notch is its own Step from the new target, so three notches move three columns;
            // notches are ignored while the carousel is held.
            for (int i = 0; i < Mathf.Abs(notches); i++)
                scroll.Step(notches > 0 ? -1 : 1);
        }

        /// <summary>Eases the carousel toward index.</summary>
        public void ScrollTo(float index) => scroll.Land(index);

        /// <summary>Parks the carousel at index without easing.</summary>
        public void SnapTo(float index)
        {
            // Land clamps to 0..Max; Pos is then set to match, so Settle has nothing to ease.
            scroll.Land(index);      // target carousel position
            scroll.Pos = scroll.Target;  // current carousel position (snap)
            // Lays out and draws at once, so the jump shows without waiting for a Tick.
            Layout();
            DrawBars();
        }

        private static Color BarColor(UnitBlueprint bp)
        {
            // Units with no faction get FallbackBarColor.
            var faction = FactionLookup.PrimaryFactionForUnit(bp);
            if (faction == null)
                return T.FallbackBarColor;

            // The faction colour, made opaque.
            var c = faction.m_FactionColor;
            // The faction colour's own alpha is dropped so bars are always opaque.
            c.a = 1f;
            return c;
        }

        /// <summary>The scale's top and the step between ticks: max is split into about TargetTicks
        /// steps, each rounded to 1, 2, 5 or 10 times a power of ten.</summary>
        public static float NiceScale(float max, out float step)
        {
            // Zero or negative damage gives a default scale top of 100.
            if (max <= 0f)
                max = 100f;
            // The tick count is at least 1, so raw is never a division by zero.
            float raw = max / Mathf.Max(1, T.TargetTicks);
            float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
            float fraction = raw / magnitude;
            // Max 3400 with 5 ticks: raw 680, magnitude 100, fraction 6.8, so the step is 1000.
            step = (fraction <= 1f ? 1f : fraction <= 2f ? 2f : fraction <= 5f ? 5f : 10f) * magnitude;
            // The top is the first step multiple at or above max, here 4000. The small epsilon
            // keeps an exact multiple from rounding up: a max of 4000 stays 4000, not 5000.
            return Mathf.Ceil(max / step - 0.0001f) * step;
        }

        /// <summary>A PNG from the DamageIcons folder, loaded on first use.</summary>
        private static CachedPngSprite DamageIcon(string fileName)
            => new CachedPngSprite(System.IO.Path.Combine("DamageIcons", fileName), null,
                                   "the recap names that damage source in text", default(Vector4), true);

        /// <summary>The art for a non-unit damage source, or null where it has none.</summary>
        private static CachedPngSprite SourceIcon(string label)
            => label != null && SourceIcons.TryGetValue(label, out var icon) && icon.HasArt ? icon : null;

        /// <summary>
        /// A null or unknown label gets DefaultLabelColor.
        /// </summary>
        private static Color SourceColor(string label)
            => label != null && T.SourceColors.TryGetValue(label, out var c) ? c : T.DefaultLabelColor;

        /// <summary>Short damage readout, such as 340, 1.2k or 15M.</summary>
        public static string Compact(float v)
        {
            // A million and up reads in millions: 15,000,000 gives "15M".
            if (v >= 1e6f) return Trim(v / 1e6f) + "M";
            // ClipReach is 1000, so values from 1000 upward read in thousands: 1240 gives "1.2k".
            if (v >= ClipReach) return Trim(v / ClipReach) + "k";
            // Smaller values print as a rounded whole number in invariant culture, so no locale
            // separators appear.
            return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        }

        private static string Trim(float v)
        {
            // The one point of precision is for small numbers; "12.0k" only ever reads as
            // a zero with something wrong next to it.
            return (v >= 10f ? Mathf.Round(v) : Mathf.Round(v * 10f) / 10f).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Carousel state in column units; Pos moves continuously while Target sits on a clamped
        /// column index.
        /// </summary>
        private sealed class Scroller
        {
            /// <summary>Column span in px.</summary>
            public float Spacing = 1f;
            /// <summary>
            /// Highest Target allowed; drags may overshoot it, only damped.
            /// </summary>
            public float Max;

            /// <summary>Current carousel position (continuous, reaches toward Target).</summary>
            public float Pos;
            /// <summary>Target carousel position.</summary>
            public float Target;
            public bool Pressed => pressed;

            private float vel;
            private bool pressed;
            private bool dragging;
            private float pressAt;
            private float grabPos;
            private float lastPos;

            public void Press(float a)
            {
                // A press does not scroll yet; it records where the pointer and the carousel were,
                // and clears any old velocity.
                pressed = true;
                dragging = false;
                pressAt = a;
                grabPos = lastPos = Pos;
                vel = 0f;
            }

            /// <summary>Follows the drag; the smoothed velocity feeds the release's carry.</summary>
            public void Track(float a, float dt)
            {
                // The pointer must move more than DragThreshold pixels before content follows, so
                // a plain click never scrolls.
                if (!dragging && Mathf.Abs(a - pressAt) > T.DragThreshold)
                    dragging = true;
                if (dragging && Spacing > 0f)
                {
                    // Content moves with the pointer; past the first and last slot the position is
                    // damped by the rubber band.
                    float pos = grabPos - (a - pressAt) / Spacing;
                    // Overshoot beyond either end is multiplied by RubberBand; with 0.3, a raw pos
                    // of -1 shows as -0.3.
                    if (pos < 0f)
                        pos *= T.RubberBand;
                    else if (pos > Max)
                        pos = Max + (pos - Max) * T.RubberBand;
                    Pos = pos;
                }
                if (dt > 1e-5f)
                {
                    // Velocity in columns per second, clamped to MaxFlickPerSec and smoothed over
                    // DragVelocitySec so one jerky frame can't fling the carousel.
                    float rate = Mathf.Clamp((Pos - lastPos) / dt, -T.MaxFlickPerSec, T.MaxFlickPerSec);
                    vel = Mathf.Lerp(vel, rate, 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, T.DragVelocitySec)));
                }
                // Updated even before the threshold, so velocity never spikes when dragging
                // begins.
                lastPos = Pos;
            }

            public void Release()
            {
                bool wasDragging = dragging;
                pressed = dragging = false;
                // Only a real drag lands, projecting Pos by vel × CarrySec and rounding to a
                // column: Pos 3.4, vel 4, CarrySec 0.25 lands on 4. A click leaves Target
                // unchanged.
                if (wasDragging)
                    Land(Mathf.Round(Pos + vel * T.CarrySec));
            }

            public void Step(int delta)
            {
                // Wheel steps are ignored during a press.
                if (pressed)
                    return;
                // A fractional target first lands on the nearer whole column in the step's
                // direction: from 2.5, +1 goes to 3 and -1 goes to 2. The epsilon treats 2.9995 as
                // 3.
                float floor = delta > 0 ? Mathf.Floor(Target + 0.001f) : Mathf.Ceil(Target - 0.001f);
                Land(floor + delta);
            }

            /// <summary>Aims at index, kept within 0..Max.</summary>
            public void Land(float index) => Target = Mathf.Clamp(index, 0f, Max);

            public void Settle(float dt)
            {
                // Returns at once when already parked.
                if (Pos == Target && vel == 0f)
                    return;
                // SmoothDamp shares the release velocity, so a flick's carry flows into the
                // easing.
                Pos = Mathf.SmoothDamp(Pos, Target, ref vel, Mathf.Max(0.001f, T.SettleSec), float.PositiveInfinity, dt);
                // Snaps the last thousandth so Pos ends exactly on Target and later frames take
                // the early return.
                if (Mathf.Abs(Pos - Target) < 0.001f && Mathf.Abs(vel) < 0.01f)
                {
                    Pos = Target;
                    vel = 0f;
                }
            }

        }

        /// <summary>
        /// A plate that fades and pops in beside the pointer, with a strip in the hovered bar's
        /// colour on its left edge.
        /// </summary>
        private sealed class Tooltip
        {
            private readonly RectTransform overlay;
            private readonly RectTransform root;
            private readonly CanvasGroup group;
            private readonly Image back;
            private readonly Image accent;
            private readonly TextMeshProUGUI text;
            private Bar shown;
            private float fade;
            private string measuredText;
            private float measuredFont;
            private Vector2 measured;

            public Tooltip(RectTransform overlay)
            {
                this.overlay = overlay;
                var go = new GameObject("RecapTooltip", typeof(RectTransform), typeof(CanvasGroup));
                go.transform.SetParent(overlay, false);
                root = (RectTransform)go.transform;
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                // Left-middle pivot puts the plate to the right of its anchor point, vertically
                // centred on it.
                root.pivot = new Vector2(0f, 0.5f);
                group = go.GetComponent<CanvasGroup>();
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;

                back = UiFactory.CreateImage(root, "Backdrop", null, Color.clear, true, false);
                accent = UiFactory.CreateImage(root, "Accent", null, Color.clear, false, false);
                var bar = accent.rectTransform;
                bar.anchorMin = Vector2.zero;
                // Anchored to the left edge over the full height; its width is set every Tick.
                bar.anchorMax = new Vector2(0f, 1f);
                bar.pivot = new Vector2(0f, 0.5f);
                bar.anchoredPosition = Vector2.zero;

                text = UiFactory.CreateText(root, "Text", "", T.TooltipFontSize, Vector2.zero, Vector2.zero,
                                            TextAlignmentOptions.MidlineLeft);
                text.enableWordWrapping = false;
                var tt = text.rectTransform;
                tt.anchorMin = tt.anchorMax = new Vector2(0f, 0.5f);
                tt.pivot = new Vector2(0f, 0.5f);
                // Starts inactive and transparent until a hovered bar is passed in.
                go.SetActive(false);
            }

            /// <summary>
            /// Null once faded out, even though the last bar is still remembered.
            /// </summary>
            public string Text => shown != null && fade > 0f ? shown.Source : null;

            public void Tick(float dt, Bar bar, bool pinned)
            {
                // Only a new bar rewrites the text; a null bar keeps the old name so the plate
                // fades out showing it.
                if (bar != null && !ReferenceEquals(bar, shown))
                {
                    shown = bar;
                    text.text = bar.Source;
                }
                float sec = T.TooltipFadeSec;
                // Fade moves toward 1 while a bar is passed and toward 0 otherwise, over
                // TooltipFadeSec.
                fade = Mathf.MoveTowards(fade, bar != null ? 1f : 0f, sec > 0.0001f ? dt / sec : 1f);
                bool visible = fade > 0f && shown != null;
                if (root.gameObject.activeSelf != visible)
                    root.gameObject.SetActive(visible);
                if (!visible)
                    return;

                // Colours and accent width are applied every frame, so tuning changes show live.
                text.color = T.TooltipTextColor;
                back.color = T.TooltipBackground;
                float accentWidth = Mathf.Max(0f, T.TooltipAccentWidth);
                accent.enabled = accentWidth > 0f;
                accent.color = shown.Color;
                accent.rectTransform.sizeDelta = new Vector2(accentWidth, 0f);

                // Measured once per string and size, not every frame - the reads force a layout.
                if (text.text != measuredText || T.TooltipFontSize != measuredFont)
                {
                    text.fontSize = T.TooltipFontSize;
                    measuredText = text.text;
                    measuredFont = T.TooltipFontSize;
                    measured = text.GetPreferredValues(measuredText);
                }
                var pad = T.TooltipPadding;
                // Plate size is accent plus text plus padding on each side: accent 4, text 80×20
                // and padding (8, 4) give 100×28.
                text.rectTransform.sizeDelta = measured;
                text.rectTransform.anchoredPosition = new Vector2(accentWidth + pad.x, 0f);
                var size = new Vector2(accentWidth + measured.x + pad.x * 2f, measured.y + pad.y * 2f);
                root.sizeDelta = size;

                // At the pointer, or at the bar's top corner when pinned; kept inside the overlay.
                if (!Anchor(pinned, out var p))
                    p = root.localPosition;   // keep where it was
                else
                    p += T.TooltipOffset;

                var r = overlay.rect;
                // The x clamp keeps the right edge inside the overlay; the Max keeps the bounds
                // ordered when the overlay is narrower than the plate, pinning it to the left.
                p.x = Mathf.Clamp(p.x, r.xMin, Mathf.Max(r.xMin, r.xMax - size.x));
                // The y clamp uses half-heights because the pivot is centred vertically.
                p.y = Mathf.Clamp(p.y, r.yMin + size.y * 0.5f, Mathf.Max(r.yMin + size.y * 0.5f, r.yMax - size.y * 0.5f));
                root.localPosition = new Vector3(p.x, p.y, 0f);

                float k = Ease.OutCubic(fade);
                group.alpha = k;
                // Scale grows from TooltipPopScale to 1 on the same eased fade as alpha.
                root.localScale = Vector3.one * Mathf.LerpUnclamped(T.TooltipPopScale, 1f, k);
            }

            private bool Anchor(bool pinned, out Vector2 p)
            {
                p = Vector2.zero;
                if (pinned)
                {
                    var corners = new Vector3[4];
                    shown.Fill.rectTransform.GetWorldCorners(corners);
                    // corners[2] is the fill's top-right in Unity's corner order, so a pinned
                    // plate starts at the bar's top corner.
                    p = overlay.InverseTransformPoint(corners[2]);
                    return true;
                }
                // The pointer is converted into overlay-local space, the space the clamp works in.
                return Input.mousePresent
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, Input.mousePosition, null, out p);
            }
        }

        /// <summary>Edge-fade frame shared by every clip on the chart.</summary>
        private readonly RecapEdgeClip.Frame edge = new RecapEdgeClip.Frame();

        /// <summary>The reveal layers, by step.</summary>
        private readonly Dictionary<RecapStep, CanvasGroup> parts = new Dictionary<RecapStep, CanvasGroup>();

        private readonly List<Bar> bars = new List<Bar>();
        private readonly Scroller scroll = new Scroller();

        /// <summary>-1 reads as no bar hovered.</summary>
        private int hovered = -1;
        /// <summary>
        /// Last reveal progress given to SetBars; at 1 or above, Tick grows columns on its own.
        /// </summary>
        private float barsProgress;
        /// <summary>
        /// Set once the hover material has been looked up, whether or not it was found.
        /// </summary>
        private bool hoverLooked;
        private RecapDamageChart.Tooltip tooltip;
        private Material hoverMaterial;
        private LowPolyMaterial.Settings hoverBase;

        /// <summary>
        /// Read on every access, so tuning changes reach the chart while it runs.
        /// </summary>
        private static RecapTuning T => RecapTuning.Current;
        private const string HeadingText = "DAMAGE";

        /// <summary>How far the edge clips reach above and below the plot.</summary>
        private const float ClipReach = 1000f;

        private RectTransform plot;

        /// <summary>The crop area the pointer must be over.</summary>
        private RectTransform area;

        private float scaleMax;   // top of the value scale
        /// <summary>
        /// Pixel width of one column, set in BuildInto.
        /// </summary>
        private float slot;
        private float barWidth;
        /// <summary>
        /// Number of columns the plot shows at once, at least 1.
        /// </summary>
        private float visible;

        // Damage-source art for bars with no unit blueprint, keyed by the entry's label.
        private static readonly Dictionary<string, CachedPngSprite> SourceIcons = new Dictionary<string, CachedPngSprite>
        {
            { "Fire", DamageIcon("flame_damage_icon.png") },
            { "Poison", DamageIcon("poison_damage_icon.png") },
            { "Water", DamageIcon("drowning_damage_icon.png") },
            { "Fall", DamageIcon("falling_damage_icon.png") },
            { "Impact", DamageIcon("impact_damage_icon.png") },
            { "Out of Bounds", DamageIcon("out_of_bounds_damage_icon.png") },
            { "Friendly Fire", DamageIcon("friendly_fire_damage_icon.png") },
            { "Frozen", DamageIcon("freeze_damage_icon.png") },
        };

        /// <summary>
        /// Per-column state shared by Layout, DrawBars, the hover test and the tooltip.
        /// </summary>
        public sealed class Bar
        {
            public UnitBlueprint Blueprint;    // null for non-unit sources
            public int Index;                  // seed for the shader
            public string Source;
            public float Damage;
            public Color Color;
            /// <summary>
            /// Pixel height at full growth, before any hover scale.
            /// </summary>
            public float Height;
            /// <summary>0..1 bar growth.</summary>
            public float Grow;
            /// <summary>0..1 hover growth.</summary>
            public float Hover;
            /// <summary>
            /// Written by Layout; the hover test, the reveal and drawing all skip columns where it
            /// is false.
            /// </summary>
            public bool Visible;
            /// <summary>
            /// Edge fade at the column centre from the shared frame; below 0.5 the column can't be
            /// hovered.
            /// </summary>
            public float EdgeAlpha;
            public RectTransform BarRoot;
            public RectTransform IconRoot;
            public CanvasGroup BarGroup;
            public CanvasGroup IconGroup;
            public Image Fill;
            public TextMeshProUGUI Value;
            public Image Icon;
            public TextMeshProUGUI Label;
            /// <summary>Last text written to Value.</summary>
            public string ValueText;
            /// <summary>0..1 fade of the hover shader.</summary>
            public float ShaderFade;
            /// <summary>Holds the hover shader over the fill.</summary>
            public CanvasGroup HoverGroup;

            public LowPolySurface HoverSurface;
            /// <summary>Column centre last handed to the clips (NaN until then).</summary>
            public float LastX = float.NaN;
            /// <summary>
            /// The -1 start forces the first softness write.
            /// </summary>
            public float TextSoftness = -1f;
            public readonly List<RecapEdgeClip> Clips = new List<RecapEdgeClip>();
            /// <summary>
            /// The -1 start makes the first DrawBars write the value, even when it is 0.
            /// </summary>
            public float ValueShown = -1f;
        }
    }
}
