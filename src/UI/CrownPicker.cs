/*
 * Turns pointer drags, clicks, wheel ticks and hover into a smoothly animated ladder of integer
 * levels, committing chosen levels through the Commit delegate. Press records a drag's starting
 * point. While the press is held, Update calls Track to follow the pointer; EndPress then picks a
 * level and Land clamps it and invokes Commit. When no press is held, Update calls Settle, which
 * eases the fractional pos toward target. Every frame Draw places a pool of labels around pos,
 * fades them, and raises CentreChanged when the rounded centre changes. Create must be followed by
 * Apply, which builds the sibling column and the label pool that Draw needs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Crown level picker: a vertical ladder of levels 0,1,2,... The centred, full-size
    /// label is the readout, so the preview always agrees with what the commit does.
    ///
    /// Input: pointer-drag scrolling with release velocity and wheel ticks. One level
    /// per line; flicks carry by velocity and settle. Clamped to 0..Max.
    /// </summary>
    public class CrownPicker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IScrollHandler
    {
        #region Layout (set by BuildPicker)

        /// <summary>
        /// Used only as the minimum height of the hit area.
        /// </summary>
        public float CrownSize = 72f;
        /// <summary>
        /// Sets the label font size, and times ColumnWidthOfSize it also sets the column width.
        /// </summary>
        public float LabelSize = 44f;
        /// <summary>Vertical distance between ladder lines.</summary>
        public float Spacing = 56f;
        /// <summary>Vertical offset applied to every label (tune so the centred label meets the dot).</summary>
        public float LabelOffsetY;
        /// <summary>The ladder column's left edge, in the row's space.</summary>
        public float LabelX;
        /// <summary>Left edge of the hit area, in the row's space.</summary>
        public float HitLeft;
        /// <summary>Release velocity times this gives the distance a flick carries.</summary>
        public float CarrySec = 0.3f;
        /// <summary>Settle spring smoothing: time-constant of the exponential approach, seconds.</summary>
        public float SettleSec = 0.18f;
        /// <summary>Hover fade in/out duration, seconds.</summary>
        public float FadeSec = 0.15f;
        /// <summary>Lines drawn above the centred line.</summary>
        public float ViewAbove = 1f;
        /// <summary>Lines drawn below the centred line.</summary>
        public float ViewBelow = 2f;
        /// <summary>Height of the continuous vertical ease at drawn-range edges.</summary>
        public float EdgeFade = 0.5f;
        /// <summary>Alpha of the lines either side of centre, away from the fades.</summary>
        public float NeighbourAlpha = 0.5f;
        /// <summary>Levels per second at most for the release velocity.</summary>
        private const float MaxFlickLevelsPerSec = 40f;
        /// <summary>Pull past an end, times this: give, then settle back.</summary>
        private const float RubberBand = 0.35f;

        /// <summary>Px the pointer may travel between press and release and still report a line.</summary>
        private const float DragThreshold = 4f;
        /// <summary>Time constant of the drag-velocity measurement, seconds.</summary>
        private const float DragVelocitySec = 0.06f;
        /// <summary>Column width relative to LabelSize.</summary>
        private const float ColumnWidthOfSize = 2.5f;

        #endregion

        #region Setup

        /// <summary>
        /// Call again after changing any layout field. This rebuilds the column, resizes the label
        /// pool, applies the sizes and redraws.
        /// </summary>
        public void Apply()
        {
            ApplyColumn();
            // With the defaults ViewAbove 1 and ViewBelow 2 this is 1+2+3 = 6 labels. That covers
            // every integer level inside the drawn band, which spans ViewAbove+ViewBelow+1 lines,
            // with room to spare.
            int needed = Mathf.CeilToInt(ViewAbove) + Mathf.CeilToInt(ViewBelow) + 3;
            while (labels.Count < needed)
            {
                labels.Add(NewColumnLabel());
                // int.MinValue never equals a drawn level (those are at least 0), so the first
                // Draw always sets the label's text.
                labelLevels.Add(int.MinValue);
                labelAlphas.Add(0f);
            }
            while (labels.Count > needed)
            {
                // Items are removed from the end of all three lists together, which keeps labels,
                // labelLevels and labelAlphas index-aligned.
                Destroy(labels[labels.Count - 1].gameObject);
                labels.RemoveAt(labels.Count - 1);
                labelLevels.RemoveAt(labelLevels.Count - 1);
                labelAlphas.RemoveAt(labelAlphas.Count - 1);
            }
            foreach (var l in labels)
            {
                l.fontSize = LabelSize;
                // Each label is one line tall, so stacked labels tile the ladder at Spacing
                // intervals.
                l.rectTransform.sizeDelta = new Vector2(LabelSize * ColumnWidthOfSize, Spacing);
            }
            ApplyHitArea();
            Draw();
        }

        private TextMeshProUGUI NewColumnLabel()
        {
            // Labels are parented to the sibling column, not to the picker.
            var l = UiFactory.CreateText(column, "CrownLevel", "", LabelSize,
                Vector2.zero, Vector2.zero, TextAlignmentOptions.Left);
            var rt = l.rectTransform;
            // Anchoring at the centred line's height means an anchoredPosition.y of 0 sits exactly
            // on the centred line.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, ColumnPivotY);
            rt.pivot = new Vector2(0f, 0.5f);
            l.enableWordWrapping = false;
            l.color = Color.white;
            return l;
        }

        /// <summary>Fraction of the column's height that lies below the centred line;
        /// the column and its labels pivot there.</summary>
        private float ColumnPivotY
        {
            get
            {
                // Example: ViewAbove 1 and ViewBelow 2 give 2/3. A zero total falls back to 0.5,
                // which avoids dividing by zero.
                float total = ViewAbove + ViewBelow;
                return total > 0.0001f ? ViewBelow / total : 0.5f;
            }
        }

        /// <summary>Keep the ladder's column aligned with centre and labels: its own
        /// rect, not a child of ours (see <see cref="column"/>).</summary>
        private void ApplyColumn()
        {
            // Created once. Inserting it at our sibling index shifts the picker one place later,
            // so the transparent hit image renders over the labels.
            if (column == null)
            {
                var go = new GameObject("CrownList", typeof(RectTransform));
                go.transform.SetParent(transform.parent, false);
                go.transform.SetSiblingIndex(transform.GetSiblingIndex());
                column = go.GetComponent<RectTransform>();
                // The centre anchor matches the picker's anchors from Create, so LabelX and
                // HitLeft are measured in the same frame.
                column.anchorMin = column.anchorMax = new Vector2(0.5f, 0.5f);
            }
            column.pivot = new Vector2(0f, ColumnPivotY);
            column.anchoredPosition = new Vector2(LabelX, 0f);
            column.sizeDelta = new Vector2(LabelSize * ColumnWidthOfSize,
                Mathf.Max(0f, ViewAbove + ViewBelow) * Spacing);
            // Existing labels are re-anchored here because a change to ViewAbove or ViewBelow
            // moves ColumnPivotY.
            foreach (var l in labels)
            {
                var rt = l.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, ColumnPivotY);
            }
        }

        /// <summary>Put the ladder on a level with no animation and no pending input.</summary>
        public void SnapTo(int level)
        {
            // Cancel clears the press first, so a later release cannot call EndPress and commit.
            // Setting pos equal to target with zero vel makes Settle return at once.
            Cancel();
            pos = target = level;
            vel = 0f;
            Draw();
        }

        /// <summary>Drop hover/drag state without firing a commit.</summary>
        public void Cancel()
        {
            hovered = false;
            // A non-live end snaps target back to a whole line without invoking Commit.
            if (pressed) EndPress(false);
        }

        #endregion

        #region Layout

        /// <summary>Topmost level the ladder may land on.</summary>
        private int MaxLevel => Max != null ? Mathf.Max(0, Max()) : 0;

        /// <summary>
        /// Queried on every use, so the allowed range can change between frames.
        /// </summary>
        public Func<int> Max;
        /// <summary>
        /// Invoked only from Land, that is for wheel steps, clicked lines and drag releases, and
        /// never from SnapTo or a cancel.
        /// </summary>
        public Action<int> Commit;
        /// <summary>Fires when the centred line's level changes.</summary>
        public Action<int> CentreChanged;
        /// <summary>Text of the current centred line.</summary>
        public string CentreText => CollectionStore.CrownLabel(centre);
        /// <summary>Right edge of the centred label's text, as last measured.</summary>
        public float CentreWidth
        {
            // Scans for the active label showing the centre level. If none is visible it returns
            // the last cached width, which is 0 before the first measurement.
            get
            {
                for (int i = 0; i < labels.Count; i++)
                    if (labelLevels[i] == centre && labels[i].gameObject.activeSelf)
                    { centreWidth = labels[i].textBounds.max.x; break; }
                return centreWidth;
            }
        }
        private float centreWidth;

        /// <summary>Hover/press fade, 0..1.</summary>
        public float Side => side;
        /// <summary>The level a commit would set.</summary>
        public int Target => target;
        /// <summary>
        /// Drives the side fade, which in turn scales neighbour alpha in Draw.
        /// </summary>
        private bool Engaged => hovered || pressed;

        /// <summary>Attach a ladder to the settings row. Call Apply before first use.</summary>
        public static CrownPicker Create(RectTransform row)
        {
            var go = new GameObject("CrownPicker", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(row, false);
            var p = go.AddComponent<CrownPicker>();
            p.rect = go.GetComponent<RectTransform>();
            // ApplyHitArea later replaces this pivot with ColumnPivotY.
            p.rect.anchorMin = p.rect.anchorMax = p.rect.pivot = new Vector2(0.5f, 0.5f);
            p.hit = go.GetComponent<Image>();
            // Transparent, but still catches the pointer.
            p.hit.color = new Color(0f, 0f, 0f, 0f);
            p.hit.raycastTarget = true;
            return p;
        }

        /// <summary>Hit area: from HitLeft to the column's right edge, at least the
        /// crown's height tall.</summary>
        private void ApplyHitArea()
        {
            // rect is set only by Create, so a picker added any other way skips hit-area layout.
            if (rect == null) return;
            // This pivot matches the column's, so y = 0 lies on the centred line in both rects;
            // SlotPoint relies on this.
            rect.pivot = new Vector2(0f, ColumnPivotY);
            rect.anchoredPosition = new Vector2(HitLeft, 0f);
            // Example: LabelX 100, LabelSize 44 and HitLeft 20 give a width of 100+110-20 = 190.
            // The height is max(72, 3*56 = 168) = 168.
            rect.sizeDelta = new Vector2(
                Mathf.Max(0f, LabelX + LabelSize * ColumnWidthOfSize - HitLeft),
                Mathf.Max(CrownSize, Mathf.Max(0f, ViewAbove + ViewBelow) * Spacing));
        }

        /// <summary>Point in our local frame for a slot below the centred line.</summary>
        public Vector3 SlotPoint(int slot)
        {
            // The ladder starts at LabelX while our hit area starts at HitLeft.
            return new Vector3(LabelX - HitLeft + LabelSize * 0.5f, -slot * Spacing, 0f);
        }

        #endregion

        #region Input

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            ApplyHitArea();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            ApplyHitArea();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button presses; other buttons are ignored on both down and up.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // No press starts if the pointer cannot be mapped into the rect.
            if (PointerAxis(out var a)) Press(a);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Track may already have ended the press after seeing the button released, so this is
            // guarded by pressed.
            if (pressed) EndPress(true);
        }

        /// <summary>Wheel: one detent, one level.</summary>
        public void OnScroll(PointerEventData eventData)
        {
            float dy = eventData.scrollDelta.y;
            // Each event moves exactly one level whatever its magnitude. Scrolling up (positive y)
            // lowers the level, and deltas under 0.01 are ignored.
            if (Mathf.Abs(dy) > 0.01f) Step(dy > 0f ? -1 : 1);
        }

        private void OnDisable()
        {
            // A disabled picker receives no pointer-up, so any press is dropped here without
            // committing.
            Cancel();
        }

        /// <summary>A drag in progress must not survive alt-tabbing out: the release
        /// happens in another process and we would never see it.</summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused) Cancel();
        }

        /// <summary>
        /// The drag is measured from the press point and from grabPos, not from absolute positions.
        /// Zeroing vel restarts the velocity estimate and discards any settle momentum.
        /// </summary>
        private void Press(float a)
        {
            pressed = true;
            dragging = false;
            pressAt = a;
            grabPos = lastPos = pos;
            vel = 0f;
            ApplyHitArea();
        }

        /// <summary>Release. Flick-carried drags land wherever they land; a short drag is
        /// a press-release on a line and reports the line under it. Live drives the commit.</summary>
        private void EndPress(bool live)
        {
            // Captured before it is cleared, because it decides which branch runs.
            bool wasDragging = dragging;
            pressed = false;
            dragging = false;
            if (!live)
            {
                // Cancelled: the ladder swims back to a clean line.
                target = Mathf.Clamp(Mathf.RoundToInt(pos), 0, MaxLevel);
                vel = 0f;
            }
            else if (wasDragging)
            {
                // Example: pos 3.4, vel 5 and CarrySec 0.3 give 3.4+1.5 = 4.9, which rounds to 5
                // and is then clamped by Land. vel is left as it is, so Settle starts with the
                // drag's momentum.
                Land(Mathf.RoundToInt(pos + vel * CarrySec));
            }
            else
            {
                // A click uses the press position. With Spacing 56, a press 60 px below centre
                // rounds to 1 line, so the target moves to target+1. A press within ±28 px of
                // centre rounds to 0 and commits nothing.
                int lines = Spacing > 0f ? Mathf.RoundToInt(pressAt / Spacing) : 0;
                if (lines != 0) Land(target + lines);
            }
            ApplyHitArea();
        }

        /// <summary>One ±1 from a wheel detent, eased by the settle spring;
        /// never competes with a drag in progress.</summary>
        private void Step(int delta)
        {
            // Wheel input is ignored while a press is held.
            if (pressed) return;
            Land(target + delta);
        }

        /// <summary>Set the target to <paramref name="level"/> (clamped) and commit it;
        /// the settle spring eases the ladder there.</summary>
        private void Land(int level)
        {
            // Commit fires even when the clamped level is unchanged, for example on a wheel tick
            // past either end.
            target = Mathf.Clamp(level, 0, MaxLevel);
            Commit?.Invoke(target);
        }

        /// <summary>The pointer along our column, measured downward, or false when it
        /// cannot be mapped into our rect.</summary>
        private bool PointerAxis(out float a)
        {
            a = 0f;
            // Fails when no mouse is present or the point cannot be mapped; a stays 0.
            if (!Input.mousePresent || !PreviewRig.ScreenToLocal(rect, hit.canvas, Input.mousePosition, out var p))
                return false;
            // Negated so that a grows as the pointer moves down the column.
            a = -p.y;
            return true;
        }

        #endregion

        #region Animation

        private void Update()
        {
            // Clamped step: after an editor freeze one Update must not fling the ladder.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (pressed) Track(dt);
            else Settle(dt);

            // Indicator fades with input behaviour, not with our own appearance.
            float targetSide = Engaged ? 1f : 0f;
            // Moves at 1/FadeSec per second. With FadeSec 0.15 a full fade takes 0.15 s; a
            // near-zero FadeSec jumps straight to the end value.
            side = FadeSec > 0.0001f ? Mathf.MoveTowards(side, targetSide, dt / FadeSec) : targetSide;
            // Runs every frame, even at rest, so changes to Max or side appear at once.
            Draw();
        }

        /// <summary>Follow the grip point under the pointer, with rubber-band give
        /// past the ends.</summary>
        private void Track(float dt)
        {
            // A release that OnPointerUp missed, for example outside the rect, is caught here and
            // treated as a live release.
            if (!Input.GetMouseButton(0)) { EndPress(true); return; }
            if (!PointerAxis(out float a)) return;

            // Movement under 4 px keeps the press a click. Once the press is dragging it stays
            // dragging until release.
            if (!dragging && Mathf.Abs(a - pressAt) > DragThreshold) dragging = true;
            if (dragging && Spacing > 0f)
            {
                // Dragging down by one Spacing lowers pos by one level, so the labels follow the
                // pointer. Example: grabPos 2 with the pointer 112 px lower gives 2 - 112/56 = 0.
                float raw = grabPos - (a - pressAt) / Spacing;
                int max = MaxLevel;
                // Overshoot past either end is scaled by RubberBand. Example: raw -1 becomes
                // -0.35, and with max 5, raw 6 becomes 5.35.
                if (raw < 0f)
                    raw = raw * RubberBand;
                else if (raw > max)
                    raw = max + (raw - max) * RubberBand;
                pos = raw;
            }

            // Smoothed, clamped velocity of the drag, used for the release carry.
            if (dt > 0.00001f)
            {
                // At 60 fps the blend factor is 1-exp(-0.0167/0.06) ≈ 0.24 of the new clamped
                // sample per frame.
                float inst = Mathf.Clamp((pos - lastPos) / dt, -MaxFlickLevelsPerSec, MaxFlickLevelsPerSec);
                vel = Mathf.Lerp(vel, inst, 1f - Mathf.Exp(-dt / DragVelocitySec));
            }
            // Updated even before the threshold is passed, so inst is 0 until pos actually moves.
            lastPos = pos;
        }

        /// <summary>The commit already happened on Land; this is purely cosmetic.</summary>
        private void Settle(float dt)
        {
            // At rest nothing is done.
            if (pos == target && vel == 0f) return;
            // Sharing vel as SmoothDamp's velocity lets a flick's momentum carry into the settle.
            // Speed is not capped, and the smooth time never drops below 0.01 s.
            pos = Mathf.SmoothDamp(pos, target, ref vel, Mathf.Max(0.01f, SettleSec), float.PositiveInfinity, dt);
            // Snaps exactly onto target when close, so the early exit above triggers on following
            // frames.
            if (Mathf.Abs(pos - target) < 0.001f && Mathf.Abs(vel) < 0.01f) { pos = target; vel = 0f; }
        }

        /// <summary>Spread the line labels over the continuous, possibly fractional
        /// position, each faded by distance from centre and by the drawn range's edges.</summary>
        private void Draw()
        {
            int max = MaxLevel;
            // Clamped so rubber-band overshoot still reports 0 or max. Because centre starts at
            // -1, the first Draw always raises CentreChanged.
            int centreLevel = Mathf.Clamp(Mathf.RoundToInt(pos), 0, max);
            if (centreLevel != centre)
            {
                centre = centreLevel;
                CentreChanged?.Invoke(centreLevel);
            }

            // Example: pos 2.3 with ViewAbove 1 gives ceil(0.8) = 1, so labels show levels 1
            // through 6. Level 1 has w = -1.3, which is inside the -1.5 edge.
            int first = Mathf.CeilToInt(pos - ViewAbove - 0.5f);
            for (int i = 0; i < labels.Count; i++)
            {
                var tmp = labels[i];
                int raw = first + i;
                float w = raw - pos;
                float dist = Mathf.Abs(w);
                // A label at distance 0 gets alpha 1; at distance 1 or more it gets
                // NeighbourAlpha*side, so neighbours vanish when the picker is not engaged.
                // Example: side 1 and distance 0.5 give 0.75.
                float a = Mathf.Lerp(NeighbourAlpha * side, 1f, 1f - Mathf.Clamp01(dist));
                // Positive w places the label below centre; LabelOffsetY shifts every line
                // equally.
                var anchoredPosition = new Vector2(0f, -w * Spacing + LabelOffsetY);
                // Outside the drawn range.
                if (w <= -ViewAbove - 0.5f || w >= ViewBelow + 0.5f) a = 0f;
                // Levels below 0 or above max, which appear during rubber-band overshoot, are
                // hidden along with fully transparent labels.
                bool on = raw >= 0 && raw <= max && a > 0.001f;
                if (tmp.gameObject.activeSelf != on) tmp.gameObject.SetActive(on);
                if (on)
                {
                    // The text is set and the mesh rebuilt only when the level changes, which
                    // keeps textInfo and textBounds current for FadeColumnLabel and CentreWidth.
                    if (labelLevels[i] != raw)
                    {
                        labelLevels[i] = raw;
                        tmp.text = CollectionStore.CrownLabel(raw);
                        tmp.ForceMeshUpdate();
                    }
                    tmp.rectTransform.anchoredPosition = anchoredPosition;
                    labelAlphas[i] = a;
                    FadeColumnLabel(tmp, anchoredPosition.y, a);
                }
            }
        }

        /// <summary>Smooth-step ease near the ladder's viewport edges only: above
        /// ViewAbove and below ViewBelow the glyphs fade to zero.</summary>
        private void FadeColumnLabel(TextMeshProUGUI label, float y, float alpha)
        {
            // Uses the first character's top and bottom vertices, which are relative to the
            // label's pivot; adding y puts them in the centred line's frame.
            var info = label.textInfo;
            float yTop, yBottom;
            if (info != null && info.characterCount > 0)
            {
                yTop = info.characterInfo[0].vertex_TL.position.y;
                yBottom = info.characterInfo[0].vertex_BL.position.y;
            }
            else
            {
                // Mesh not built this frame: estimate from the font size.
                yTop = LabelSize * 0.45f;
                yBottom = -yTop;
            }
            // With the defaults, the edges are at +56 and -112 px, and band is 28 px.
            float above = ViewAbove * Spacing, below = -ViewBelow * Spacing;
            float band = Mathf.Max(0.001f, EdgeFade * Spacing);
            var top = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha * EdgeFactor(y + yTop, above, below, band)));
            var bottom = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha * EdgeFactor(y + yBottom, above, below, band)));
            // When both alphas are within tolerance the gradient is not reassigned, so a static
            // label is left as it is from frame to frame.
            var cur = label.colorGradient;
            if (label.enableVertexGradient
                && Approximately(cur.topLeft.a, top.a) && Approximately(cur.bottomLeft.a, bottom.a))
                return;
            label.enableVertexGradient = true;
            // Top vertices take one alpha and bottom vertices another, so a glyph crossing an edge
            // fades vertically across its height.
            label.colorGradient = new VertexGradient(top, top, bottom, bottom);
        }

        /// <summary>
        /// Product of two linear ramps: 1 when y lies at least band inside both edges, falling to 0
        /// at each edge. Example: top 56, band 28 and y 42 give 0.5.
        /// </summary>
        private static float EdgeFactor(float y, float top, float bottom, float band)
        {
            return Mathf.Clamp01((top - y) / band)
                 * Mathf.Clamp01((y - bottom) / band);
        }

        /// <summary>
        /// Tolerance for comparing vertex alphas.
        /// </summary>
        private static bool Approximately(float a, float b) => Mathf.Abs(a - b) < 0.002f;

        #endregion

        #region Fields

        /// <summary>The single column: ViewAbove lines above + centre + ViewBelow below.</summary>
        private readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Index-aligned with labels: the level each label currently shows.
        /// </summary>
        private readonly List<int> labelLevels = new List<int>();
        private readonly List<float> labelAlphas = new List<float>();
        private RectTransform rect;
        private Image hit;
        /// <summary>The ladder's own rect: a sibling of ours under the same parent,
        /// not our child.</summary>
        private RectTransform column;

        /// <summary>
        /// Starts at -1, which no clamped level equals, so the first Draw announces the centre.
        /// </summary>
        private int centre = -1;

        /// <summary>Continuous ladder position, in levels.</summary>
        private float pos;
        /// <summary>Ladder velocity, levels per second.</summary>
        private float vel;
        /// <summary>The level last committed.</summary>
        private int target;
        /// <summary>The pointer is over the hit area.</summary>
        private bool hovered;
        /// <summary>Hover/press fade, 0..1.</summary>
        private float side;
        /// <summary>A press is down on the hit area: a commit on release.</summary>
        private bool pressed;
        /// <summary>The current press has travelled past the threshold and now drags.</summary>
        private bool dragging;
        /// <summary>Pointer position along the column at press time: drag reference and slide offset.</summary>
        private float pressAt;
        /// <summary>Ladder position when the current press began.</summary>
        private float grabPos;
        /// <summary>Ladder position last frame: the velocity's finite difference.</summary>
        private float lastPos;
        #endregion
    }
}
