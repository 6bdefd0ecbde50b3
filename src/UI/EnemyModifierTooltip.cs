/*
 * Shows a single shared hover card beside an enemy unit, listing each of its modifiers' names and
 * descriptions. Show only records which tag the cursor wants, building the overlay on first use.
 * LateUpdate does the work each frame: it rebuilds the content when the wanted tag changes, eases
 * the panel in or out, and re-places it against the unit's screen rect from
 * EnemyModifierHover.AnchorRect. The unit-bar look is copied once at build time, and the panel
 * keeps whichever side of the unit it last chose until that side stops fitting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using TMPro;

namespace RoguelikeMode.Roguelike.UI
{
    // Hover card listing the selected enemy's modifier names and descriptions. A single shared
    // overlay positioned beside the unit.
    public class EnemyModifierTooltip : MonoBehaviour
    {
        /// <summary>
        /// Sorting order for the overlay canvas, passed to UiFactory.CreateRootOverlay.
        /// </summary>
        public const int SortingOrder = 510;

        private const float Width = 380f;
        /// <summary>
        /// Cap on the panel height as a share of the canvas height; taller content scrolls instead.
        /// </summary>
        private const float MaxHeightFraction = 0.25f;
        /// <summary>
        /// Share of the canvas height kept clear at the top and at the bottom when the panel is
        /// clamped vertically.
        /// </summary>
        private const float VerticalBand = 0.1f;
        private const float Gap = 24f;
        private const float EdgeMargin = 16f;
        private const float NameFontSize = 28f;
        private const float DescriptionFontSize = 24f;
        private const float RuleWidth = 2f;
        private const float RuleGap = 6f;
        private const float EntrySpacing = 18f;
        private const float DefaultStroke = 2f;
        /// <summary>
        /// Seconds for a full fade in or out, in unscaled time, so a fade of 0 to 1 takes 0.1 s
        /// whatever the time scale.
        /// </summary>
        private const float FadeSec = 0.1f;
        /// <summary>
        /// Scale the panel starts from at zero fade; it grows to 1 as the eased fade reaches 1.
        /// </summary>
        private const float PopScale = 0.92f;
        private const float ScrollSensitivity = 30f;
        private static readonly Vector2 Padding = new Vector2(18f, 14f);
        private static readonly Color FallbackBackground = new Color(0.0f, 0.0f, 0.0f, 0.55f);
        private static readonly Color FallbackStroke = Color.white;
        private const string UnitBarBackgroundPath = "UnitsUI/ExpandedFactionMover/Units/Background";
        private const string UnitBarOutlinePath = "UnitsUI/ExpandedFactionMover/UnitsOutline";

        /// <summary>
        /// The one live tooltip; Build sets it and OnDestroy clears it.
        /// </summary>
        private static EnemyModifierTooltip instance;

        private Color strokeColor = FallbackStroke;
        private RectTransform overlay;      // canvas root, the coordinate space for placement
        private RectTransform panel;
        private CanvasGroup group;
        private ScrollRect scroll;          // content scrolls inside the fixed-size panel
        private RectTransform viewport;
        private RectTransform content;
        private bool onRight = true;
        private EnemyModifierTag wanted;        // what the cursor covers right now; null while nothing
        private EnemyModifierTag shown;         // what the panel is built for and positioned against
        /// <summary>
        /// Linear fade progress from 0 to 1; the panel's alpha and scale use its eased value.
        /// </summary>
        private float fade;
        private float contentHeight;
        private readonly List<string[]> entries = new List<string[]>();   // name, description

        public static void Show(EnemyModifierTag tag)
        {
            // A hide request while no tooltip exists does nothing, so it never builds the overlay
            // just to hide it; passing null to a live tooltip starts its fade-out.
            if (tag == null && instance == null) return;
            if (instance == null) Build();
            if (instance != null) instance.wanted = tag;
        }

        // True while the cursor is over the tooltip itself; the owner keeps its hover alive so the text stays selectable.
        public static bool ContainsScreenPoint(Vector2 screenPoint)
        {
            // Requires a visible, built panel, so a hidden or fading-in-from-nothing tooltip never
            // claims the point.
            return instance != null && instance.fade > 0f && instance.shown != null
                && RectTransformUtility.RectangleContainsScreenPoint(instance.panel, screenPoint);
        }

        private static void Build()
        {
            // The root overlay is the placement coordinate space; the GraphicRaycaster lets the
            // panel's background and scroll receive pointer events.
            GameObject go = UiFactory.CreateRootOverlay("RoguelikeModifierTooltip", SortingOrder);
            go.AddComponent<GraphicRaycaster>();
            instance = go.AddComponent<EnemyModifierTooltip>();
            instance.BuildPanel((RectTransform)go.transform);
        }

        private void BuildPanel(RectTransform root)
        {
            // The overlay keeps the full-screen raycast blocker (it sits over the battlefield). Only the panel
            // takes part in the fade: alpha 0 stops its blocksRaycasts, so hidden hovers pass through it.
            overlay = root;
            GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(CanvasGroup), typeof(ScrollRect));
            panelGo.transform.SetParent(root, false);
            panel = (RectTransform)panelGo.transform;
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(Width, 100f);
            group = panelGo.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            Image background = UiFactory.CreateImage(panel, "Background", null, FallbackBackground, true, false);
            // Only the background is a raycast target; the edges are created without one.
            background.raycastTarget = true; // so a hover over the gaps between entries counts as over the tooltip

            // Entries live in a host that scrolls inside a viewport matching the padded interior.
            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewportGo.transform.SetParent(panel, false);
            viewport = (RectTransform)viewportGo.transform;
            UiFactory.Stretch(viewport);
            // Offsetting by Padding on both corners insets the viewport 18 units horizontally and
            // 14 vertically from the panel edges.
            viewport.offsetMin = Padding;
            viewport.offsetMax = -Padding;
            content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(viewport, false);
            // Content is pinned to the viewport's top and stretched horizontally, so its height
            // alone (set in Rebuild) decides how far it scrolls.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;

            scroll = panelGo.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = ScrollSensitivity;
            // A thin border the exact size of the game's unit bar, in its outline colour. That style lives on a
            // prefab that isn't loaded until a battle, so it is read at the first hover (StyleFromUnitBar).
            float border = StyleFromUnitBar(background);
            Edge("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, border));
            Edge("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, border));
            Edge("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(border, 0f));
            Edge("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(border, 0f));
        }

        private void Edge(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
        {
            // The edge pivot sits on the side the edge is anchored to: for Top, both anchors have
            // y 1, so the pivot is (0.5, 1) and a height of border grows inward from the top edge.
            RectTransform t = UiFactory.CreateImage(panel, "Stroke" + name, null, strokeColor, false, false).rectTransform;
            t.anchorMin = anchorMin;
            t.anchorMax = anchorMax;
            t.pivot = new Vector2(anchorMin.x == anchorMax.x ? anchorMin.x : 0.5f,
                anchorMin.y == anchorMax.y ? anchorMin.y : 0.5f);
            t.anchoredPosition = Vector2.zero;
            t.sizeDelta = size;
        }

        // Copies the unit-bar look from the loaded ExpandedFactionMover overlay: its Background sprite onto the
        // panel, its outline colour onto the stroke, and the outline's own width for the border thickness.
        // Falls back to the plain look when nothing is loaded.
        private float StyleFromUnitBar(Image back)
        {
            float border = DefaultStroke;
            try
            {
                PlacementUI ui = PlacementUI.Instance;
                Transform bg = ui != null ? ui.transform.Find(UnitBarBackgroundPath) : null;
                Image barBack = bg != null ? bg.GetComponent<Image>() : null;
                if (barBack != null)
                {
                    back.sprite = barBack.sprite;
                    back.type = barBack.type;
                    back.material = barBack.material;
                    back.color = barBack.color;
                }

                Transform om = ui != null ? ui.transform.Find(UnitBarOutlinePath) : null;
                Image barOutline = om != null ? om.GetComponent<Image>() : null;
                if (barOutline != null)
                {
                    strokeColor = barOutline.color;
                    // The thinner side of the outline rect is its drawn line width; only 1 to 6
                    // units is accepted, so a 1920 by 3 outline gives a border of 3 and a
                    // stretched or oversized one keeps the default 2.
                    float drawn = Mathf.Min(barOutline.rectTransform.rect.height, barOutline.rectTransform.rect.width);
                    if (drawn >= 1f && drawn <= 6f) border = drawn;
                }
                else
                {
                    // Without an outline image the colour comes from the game's UI style, and the
                    // border stays at the default.
                    UIStyle style = UIStyleManager.GetStyle();
                    if (style != null) strokeColor = style.m_OutlineColor;
                }
            }
            catch (Exception e)
            {
                // Any failure while reading the game's UI leaves whatever was already applied and
                // the default border.
                Log.Warn("Modifier tooltip: unit bar style unavailable, using the plain look (" + e.Message + ")");
            }
            return border;
        }

        private void LateUpdate()
        {
            // A new tag rebuilds at once, even while visible, so moving from one unit to another
            // swaps the text without a fade.
            if (wanted != shown && wanted != null)
            {
                shown = wanted;
                Rebuild();
                onRight = true; // a fresh hover prefers the right gap again
            }
            float target = wanted != null ? 1f : 0f;
            // MoveTowards clamps to the target, so fade stays within 0 to 1; at 60 frames per
            // second a step is about 0.167, reaching 1 in six frames.
            float next = Mathf.MoveTowards(fade, target, Time.unscaledDeltaTime / FadeSec);
            if (next != fade)
            {
                fade = next;
                float curved = Ease.OutCubic(fade);
                group.alpha = curved;
                // Raycasts are blocked only while a tag is wanted, so during the fade-out hovers
                // already pass through.
                group.blocksRaycasts = wanted != null && fade > 0f;
                panel.localScale = Vector3.one * Mathf.LerpUnclamped(PopScale, 1f, curved);
            }
            // Rebuild only after the fade-out reaches zero, so the text vanishes with the panel.
            if (fade <= 0f) shown = null;
            if (shown == null) return;

            Rect rect;
            // When the unit has no anchor rect this frame, the panel stays where it was.
            if (!EnemyModifierHover.AnchorRect(shown, out rect)) return;
            Place(rect);
        }

        private void Rebuild()
        {
            // Every previous entry object is removed before the new ones are laid out.
            for (int i = content.childCount - 1; i >= 0; i--) Destroy(content.GetChild(i).gameObject);
            entries.Clear();

            RoguelikeSession session = RoguelikeState.Current;
            int copies = 1;
            foreach (string id in shown.Ids)
            {
                EnemyModifierDef def = EnemyModifiers.ById(id);
                // Unknown modifier ids are skipped instead of shown blank.
                if (def == null) continue;
                // A tag without a unit describes its modifiers as for Team.Blue.
                Team team = shown.Unit != null ? shown.Unit.Team : Team.Blue;
                string body = session != null ? def.DescriptionFor(session, team) ?? "" : "";
                for (int c = 0; c < copies; c++) entries.Add(new string[] { def.Name ?? id, body });
            }

            float innerWidth = Width - Padding.x * 2f;
            float y = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                // y grows downward from the content top; an entry with a 34-unit name at y 0 puts
                // the rule at 40 and the description at 48.
                if (i > 0) y += EntrySpacing;
                TextMeshProUGUI name = Label("Name", entries[i][0], NameFontSize, innerWidth, ref y);
                name.fontStyle = FontStyles.Bold;
                y += 6f;
                Image rule = UiFactory.CreateImage(content, "Rule", null,
                    new Color(strokeColor.r, strokeColor.g, strokeColor.b, strokeColor.a * 0.6f), false, false);
                Top(rule.rectTransform, innerWidth, RuleWidth, y);
                y += 8f;
                TextMeshProUGUI body = Label("Description", "", DescriptionFontSize, innerWidth, ref y, entries[i][1]);
                body.fontStyle = FontStyles.Normal;
            }
            contentHeight = y;
            // Content height drives the scroll range; resetting position and velocity starts each
            // new list at its top without leftover momentum.
            content.sizeDelta = new Vector2(0f, contentHeight);
            content.anchoredPosition = Vector2.zero;
            scroll.velocity = Vector2.zero;
        }

        private TextMeshProUGUI Label(string name, string text, float fontSize, float width, ref float y, string withCoins = null)
        {
            TextMeshProUGUI label = UiFactory.CreateText(content, name, text, fontSize,
                Vector2.zero, Vector2.zero, TextAlignmentOptions.TopLeft);
            label.enableWordWrapping = true;
            label.color = Color.white; // styled by font style, not color

            // The label first gets a height of one font size so it has a width to wrap against
            // before measuring.
            Top(label.rectTransform, width, fontSize, y); // temporary height for the measure
            // The description is created empty and its text is set by InlineCoin.Apply, so the
            // measure below includes whatever that call produced.
            if (withCoins != null) InlineCoin.Apply(label, withCoins);
            // Measuring at the fixed width with unlimited height gives the wrapped height, rounded
            // up to a whole unit so stacked labels don't overlap.
            float height = Mathf.Ceil(label.GetPreferredValues(label.text, width, 0f).y);
            Top(label.rectTransform, width, height, y);
            y += height;
            return label;
        }

        /// <summary>
        /// Places rt at vertical offset y below the top-left corner of its parent with the given
        /// size.
        /// </summary>
        private static void Top(RectTransform rt, float width, float height, float y)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0f, -y);
        }

        private void Place(Rect unitScreen)
        {
            // Both edges map through the same screen-to-overlay conversion, so the scaler cancels out.
            Vector2 min, max;
            // A null camera is the conversion for a screen-space overlay canvas; if either corner
            // fails the panel is not moved.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, unitScreen.min, null, out min)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, unitScreen.max, null, out max)) return;
            Rect unitLocal = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            Rect canvas = overlay.rect;

            // Panel height is content plus top and bottom padding, capped at a quarter of the
            // canvas: 500 of content on a 1080-high canvas gives min(528, 270) = 270, and the rest
            // scrolls.
            float height = Mathf.Min(contentHeight + Padding.y * 2f, canvas.height * MaxHeightFraction);
            Vector2 size = new Vector2(Width, height);
            if (panel.sizeDelta != size) panel.sizeDelta = size;

            float rightX = unitLocal.xMax + Gap;
            float leftX = unitLocal.xMin - Gap - Width;
            bool rightFits = rightX + Width <= canvas.xMax - EdgeMargin;
            bool leftFits = leftX >= canvas.xMin + EdgeMargin;
            // The current side is kept while it fits; otherwise the other side is taken if it
            // fits, and if neither fits, the side with more free room around the unit wins.
            if (onRight ? !rightFits : !leftFits)
            {
                if (rightFits) onRight = true;
                else if (leftFits) onRight = false;
                else onRight = (canvas.xMax - unitLocal.xMax) >= (unitLocal.xMin - canvas.xMin);
            }
            float x = onRight ? rightX : leftX;
            // The Mathf.Max keeps the clamp range valid on a canvas narrower than Width plus both
            // margins, pinning the panel to the left margin.
            x = Mathf.Clamp(x, canvas.xMin + EdgeMargin, Mathf.Max(canvas.xMin + EdgeMargin, canvas.xMax - EdgeMargin - Width));
            float band = canvas.height * VerticalBand;
            float y = unitLocal.center.y - height * 0.5f;
            // The panel is centred on the unit vertically, then held out of the top and bottom 10%
            // bands, with the same guard for very short canvases.
            y = Mathf.Clamp(y, canvas.yMin + band, Mathf.Max(canvas.yMin + band, canvas.yMax - band - height));
            const float popRightPx = 190f;
            // x and y are the panel's left and bottom edges; adding half the height moves y to the
            // centred pivot, and x is offset by popRightPx.
            Vector3 localPositionPx = new Vector3(x + popRightPx, y + height * 0.5f, 0f);
            if (panel.localPosition != localPositionPx) panel.localPosition = localPositionPx;
        }

        /// <summary>
        /// Clears the static handle only when it is this instance, so the next Show builds a new
        /// overlay.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }
    }
}
