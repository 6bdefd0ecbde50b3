/*
 * Lays out reward cards and items in a scrolling grid whose cells stay empty placeholders until
 * they are scrolled near view. AddCard and AddItem only create a transparent cell. Each frame,
 * Update builds content for cells within a margin of the visible band under a per-frame count and
 * time budget, destroys content that drifts away, fades fresh content in and slides displaced
 * content back to rest. The first real view built fixes the layout cell size for the whole grid.
 * Removal takes two steps: RemoveCellAfter hides a cell and stamps a deadline, then RemoveDueCells
 * deletes it, reflows the layout and gives survivors an offset so they glide to their new slots.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Card grid that builds card contents on scroll demand and frees them off-camera.
    /// </summary>
    public class CardGrid : MonoBehaviour
    {
        /// <summary>
        /// Shrinks both the measured view size and the holder that the card is built into.
        /// </summary>
        private const float Scale = 0.55f;
        private const int RtHeight = 384;
        // MSAA level for grid render textures.
        public const int GridRtMsaa = 2;
        public const float Spacing = 16f;
        public const float Padding = 20f;
        private const float FallbackCardAspect = 0.72f;
        private const float ScrollSensitivity = 60f;
        /// <summary>
        /// At most two builds per frame, and a second one only while the frame's earlier builds
        /// took under CellBuildBudgetMs.
        /// </summary>
        private const int CellBuildsPerFrame = 2;
        private const float CellBuildBudgetMs = 6f;
        /// <summary>
        /// Measured in rows: content is kept or built up to one and a half row heights beyond the
        /// visible band.
        /// </summary>
        private const float CellKeepMargin = 1.5f;
        private const float FadeInSec = 0.25f;
        private const float SlideBackSec = 0.30f;
        /// <summary>
        /// Caps the slide step so a long frame cannot jump the slide most of the way in one go.
        /// </summary>
        private const float SlideMaxStepSec = 1f / 30f;

        private readonly List<Cell> cells = new List<Cell>();
        private readonly List<ICardView> views = new List<ICardView>();
        public RectTransform Panel { get; private set; }
        public RectTransform Content { get; private set; }
        public GridLayoutGroup Layout { get; private set; }

        /// Extra height below the card(s) (item "Pick" button).
        public float FooterHeight;
        /// Empty gap between the slot and the footer (reorder arrows).
        public float FooterGap;

        /// Fires after a cell's visible content builds, so callers can queue a render.
        public Action<Cell> CellBuilt;
        /// Fires before a cell's holder is destroyed (frees render-texture slots etc.).
        public Action<Cell> CellDestroying;
        /// Supplies a click closure while a cell's holder builds; the returned action survives rebuilds.
        public Func<Cell, UnityEngine.Events.UnityAction> CardClick;
        /// Fires after a removed cell finishes collapsing and is gone.
        public Action<Cell> CellRemoved;
        /// <summary>
        /// Reused each frame to collect expired cells, so the cells list is not changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Cell> dueCells = new List<Cell>();

        /// <summary>
        /// Set once the first real view has sized the layout; after that, the fallback size is
        /// never applied again.
        /// </summary>
        private bool cellSized;
        /// <summary>
        /// Shared by every grid; Update resets it and it only runs during builds, so it measures
        /// that frame's build time.
        /// </summary>
        private static readonly Stopwatch buildClock = new Stopwatch();

        public IList<Cell> Cells => cells;
        public IList<ICardView> Views => views;

        public static CardGrid Create(Transform parent, string name, Color panelColor)
        {
            RectTransform panel = UiFactory.CreateScrollPanel<GridLayoutGroup>(parent, name, panelColor,
                ScrollSensitivity, out RectTransform content, out GridLayoutGroup layout);
            CardGrid g = panel.gameObject.AddComponent<CardGrid>();
            g.Panel = panel;
            g.Content = content;
            g.Layout = layout;
            layout.spacing = new Vector2(Spacing, Spacing);
            layout.padding = new RectOffset((int)Padding, (int)Padding, (int)Padding, (int)Padding);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.Flexible;
            // Starts from the fallback size until a real view is built.
            layout.cellSize = g.CellSize(null);
            return g;
        }

        private Vector2 ViewSize(ICardView sample)
        {
            // Fallback is a 0.72-aspect card of the rig's visible height. For a height of 500 that
            // is 360x500, scaled to 198x275.
            Vector2 card = sample != null
                ? sample.VisibleCardSize
                : new Vector2(PreviewRig.VisibleUiHeight * FallbackCardAspect, PreviewRig.VisibleUiHeight);
            return card * Scale;
        }

        private Vector2 CellSize(ICardView sample)
        {
            Vector2 size = ViewSize(sample);
            // The cell grows by the gap and the footer. For example, a 198x275 view with a gap of
            // 10 and a footer of 40 gives a 198x325 cell.
            return FooterHeight > 0f ? new Vector2(size.x, size.y + FooterGap + FooterHeight) : size;
        }

        /// Append a card slot; the card itself builds when the slot nears view. Tag rides on the cell for callers.
        public Cell AddCard(CardChoice choice, string unitId = null, object tag = null)
        {
            Cell cell = NewCell("CardCell");
            cell.Choice = choice;
            cell.UnitId = unitId;
            cell.Tag = tag;
            return cell;
        }

        public Cell AddItem(ItemChoice choice, object tag = null)
        {
            Cell cell = NewCell("ItemCell");
            cell.Item = choice;
            cell.Tag = tag;
            return cell;
        }

        private Cell NewCell(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(Content, false);
            var group = go.GetComponent<CanvasGroup>();
            // Starts invisible; the fade in Update raises the alpha only once content exists.
            group.alpha = 0f;
            var cell = new Cell { Rect = go.GetComponent<RectTransform>(), Group = group };
            cells.Add(cell);
            return cell;
        }

        /// Tear down every cell and its content.
        public void Clear()
        {
            // CellDestroying fires only for cells with built content, matching DestroyCellContent.
            foreach (Cell cell in cells)
                if (cell.Holder != null) CellDestroying?.Invoke(cell);
            if (Content != null)
                for (int i = Content.childCount - 1; i >= 0; i--)
                {
                    Transform child = Content.GetChild(i);
                    // Detached first because Destroy is deferred to the end of the frame, and a
                    // child that is still attached would remain under Content until then.
                    child.SetParent(null, false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            views.Clear();
            cells.Clear();
        }

        /// Re-measure children (call after the grid becomes visible or the slot count changes)
        /// and snap to the top so a leftover scroll offset does not bury the first rows.
        public void Relayout()
        {
            // Reapplies the fallback size only if no view has sized the grid yet.
            if (!cellSized)
                Layout.cellSize = CellSize(null);
            Content.anchoredPosition = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
        }

        private void Update()
        {
            if (Content == null || Panel == null || cells.Count == 0) return;
            float rowHeight = Layout.cellSize.y;
            // While hidden the panel measures zero and every cell would look off-camera.
            if (rowHeight <= 1f || Panel.rect.height <= 1f) return;
            float scroll = Content.anchoredPosition.y; // content moves up = this value grows.
            float panelHeight = Panel.rect.height;
            float keepMargin = rowHeight * CellKeepMargin;
            int built = 0;
            float dt = Time.unscaledDeltaTime;
            RemoveDueCells();
            buildClock.Reset();
            for (int i = 0; i < cells.Count; i++)
            {
                Cell cell = cells[i];
                if (cell.Rect == null || cell.Leaving) continue;
                float top = -cell.Rect.anchoredPosition.y;
                // Cell tops are measured downward from the content origin. With rowHeight 400,
                // panel 800 and scroll 0, keepMargin is 600, so a cell counts as near when its top
                // is below 1400 and above -1000.
                bool near = top < scroll + panelHeight + keepMargin && top + rowHeight > scroll - keepMargin;
                // The first build of a frame always proceeds, so the budget cannot stall the grid
                // entirely.
                if (near && cell.Holder == null && built < CellBuildsPerFrame
                    && (built == 0 || buildClock.Elapsed.TotalMilliseconds < CellBuildBudgetMs))
                {
                    buildClock.Start();
                    BuildCellContent(cell);
                    buildClock.Stop();
                    built++;
                }
                if (!near && cell.Holder != null)
                    DestroyCellContent(cell);
                if (cell.Holder == null) continue;
                if (cell.FadeT < 1f)
                {
                    // Fades content in over 0.25 s of unscaled time.
                    cell.FadeT = Mathf.Min(1f, cell.FadeT + dt / FadeInSec);
                    if (cell.Group != null) cell.Group.alpha = cell.FadeT;
                }
                if (cell.Offset != Vector2.zero)
                {
                    // MoveTowards removes about 10 × step of the offset's length per frame: at 60
                    // fps that is one sixth, capped at one third. The offset snaps to zero under
                    // half a pixel.
                    float step = Mathf.Min(dt, SlideMaxStepSec);
                    cell.Offset = Vector2.MoveTowards(cell.Offset, Vector2.zero,
                        Mathf.Max(0.01f, cell.Offset.magnitude) * step / SlideBackSec * 3f);
                    if (cell.Offset.magnitude < 0.5f) cell.Offset = Vector2.zero;
                    ((RectTransform)cell.Holder.transform).anchoredPosition = HolderPosition(cell);
                }
            }
        }

        /// <summary>
        /// With a footer, the holder is raised by half of the footer plus gap, so the card sits in
        /// the upper part of the taller cell.
        /// </summary>
        private Vector2 HolderPosition(Cell e)
            => e.Offset + new Vector2(0f, FooterHeight > 0f ? (FooterHeight + FooterGap) * 0.5f : 0f);

        private void BuildCellContent(Cell e)
        {
            RectTransform holder = UiFactory.CreateScaleHolder(e.Rect, "ScaleHolder", HolderPosition(e), Scale, out RectTransform into);
            e.Holder = holder.gameObject;
            // A rebuild restarts the fade from zero.
            if (e.Group != null) e.Group.alpha = 0f;
            e.FadeT = 0f;
            ICardView view = null;
            if (e.Item != null)
            {
                if (Card3D.Available)
                    view = Track(CardViewFactory.BuildItem(e.Item, e.Holder.transform, into, RtHeight, 2, null, true));
                if (view == null)
                    BuildTextCell(e.Holder.transform, e.Item.Locked ? "?" : e.Item.Label, e.Item.Description);
            }
            else if (e.Choice != null)
            {
                // The click action is requested before the card builds; it is null when no
                // CardClick handler is set.
                UnityEngine.Events.UnityAction onClick = CardClick?.Invoke(e);
                if (e.Choice.Use3DCard && Card3D.Available)
                {
                    Card3D card = Track(CardViewFactory.BuildCard(e.Choice, e.Holder.transform, into, RtHeight, 2, onClick, false));
                    e.Card = card;
                    view = card;
                }
                if (view == null)
                    BuildTextCell(e.Holder.transform, e.Choice);
            }
            e.View = view;
            // Only the first successful view sizes the grid; text cells never do.
            if (view != null && !cellSized)
            {
                cellSized = true;
                Layout.cellSize = CellSize(view);
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            }
            CellBuilt?.Invoke(e);
        }

        private void DestroyCellContent(Cell e)
        {
            // Callers are notified before the holder is destroyed and before Card and View are
            // cleared, so they can still read them.
            CellDestroying?.Invoke(e);
            if (e.View != null) views.Remove(e.View);
            if (e.Holder != null) UnityEngine.Object.Destroy(e.Holder);
            e.Holder = null;
            e.Card = null;
            e.View = null;
        }

        /// Rebuild one cell in place; no-op before its content exists or after it left.
        public void RebuildCell(Cell e)
        {
            // Only cells with built content that are not leaving are rebuilt.
            if (e == null || e.Holder == null || e.Leaving) return;
            DestroyCellContent(e);
            BuildCellContent(e);
        }

        /// Hide the cell now and remove it after a grace period.
        public void RemoveCellAfter(Cell e, float delaySec)
        {
            if (e == null || e.Leaving || !cells.Contains(e)) return;
            // A non-negative RemoveAt marks the cell as Leaving, so Update skips it from now on
            // and RemoveDueCells deletes it after the delay.
            e.RemoveAt = Time.unscaledTime + Mathf.Max(0f, delaySec);
            if (e.Card != null) e.Card.HideWithShadow();
            else if (e.Holder != null) e.Holder.SetActive(false);
        }

        /// Remove cells past their grace period.
        private void RemoveDueCells()
        {
            dueCells.Clear();
            foreach (Cell e in cells)
                if (e.Leaving && Time.unscaledTime >= e.RemoveAt) dueCells.Add(e);
            foreach (Cell e in dueCells)
            {
                RemoveCell(e);
                CellRemoved?.Invoke(e);
            }
        }

        private void RemoveCell(Cell e)
        {
            if (e == null) return;
            // Positions are snapshotted before the layout reflows, so each survivor's jump can be
            // measured.
            var before = cells.ToDictionary(x => x, x => x.Rect != null ? x.Rect.anchoredPosition : Vector2.zero);
            cells.Remove(e);
            DestroyCellContent(e);
            if (e.Rect != null)
            {
                e.Rect.SetParent(null, false);
                UnityEngine.Object.Destroy(e.Rect.gameObject);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            foreach (Cell survivor in cells)
            {
                if (survivor.Rect == null || !before.TryGetValue(survivor, out Vector2 oldPosition)) continue;
                // The offset cancels the jump, so the survivor stays on screen where it was. For
                // example, a cell moved from x 400 to x 200 gets an offset of (200, 0) and slides
                // left in Update.
                survivor.Offset += oldPosition - survivor.Rect.anchoredPosition;
                if (survivor.Holder != null) ((RectTransform)survivor.Holder.transform).anchoredPosition = HolderPosition(survivor);
            }
        }

        /// Track a built view in Views; null-safe for chained build calls.
        private T Track<T>(T view) where T : class, ICardView
        {
            // Returns its argument unchanged so it can wrap a factory call whose result may be
            // null.
            if (view != null) views.Add(view);
            return view;
        }

        /// One content slot; unbuilt while its rect is off-camera (see <see cref="CardGrid"/>).
        public class Cell
        {
            public RectTransform Rect;
            public CardChoice Choice;
            public ItemChoice Item;
            public string UnitId;
            public object Tag;
            public GameObject Holder;
            public Card3D Card;
            public ICardView View;
            public CanvasGroup Group;
            public float FadeT;
            public Vector2 Offset;
            /// <summary>
            /// -1 means the cell is not scheduled for removal.
            /// </summary>
            public float RemoveAt = -1f;
            public bool Leaving => RemoveAt >= 0f;
            public bool Live => Holder != null;
        }

        private void BuildTextCell(Transform parent, CardChoice choice)
        {
            // Only labels flagged as localized go through the localizer; the bottom label, if
            // present, replaces the description as the second line.
            string label = choice.Localized ? SafeLocalize(choice.Label) : choice.Label;
            string second = !string.IsNullOrEmpty(choice.BottomLabel) ? choice.BottomLabel : choice.Description;
            BuildTextCell(parent, label, second);
        }

        private void BuildTextCell(Transform parent, string label, string second)
        {
            Vector2 size = ViewSize(null);
            // The second line is appended after a line break only when it is non-empty.
            if (!string.IsNullOrEmpty(second)) label = label + "\n" + second;
            TMPro.TextMeshProUGUI text = UiFactory.CreateText(parent, "Label", label, 22f,
                Vector2.zero, size, TMPro.TextAlignmentOptions.Center);
            text.enableWordWrapping = true;
        }

        public static string SafeLocalize(string key)
        {
            try
            {
                string s = Localizer.GetSinglePhrase(key);
                // An empty phrase or a thrown exception both fall back to the raw key.
                return string.IsNullOrEmpty(s) ? key : s;
            }
            catch (Exception) { return key; }
        }
    }
}
