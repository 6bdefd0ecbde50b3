/*
 * Shows a full-screen overlay that browses either the current run's deck or the persistent
 * collection. Open or OpenCollection creates the single instance, hides the card screen and calls
 * Build, which lays out a header, close button, tab bar, a faction column and a scrolling grid.
 * Picking a tab or faction rebuilds the grid as empty cell slots, and Update fills only the slots
 * near the viewport with 3D or text views, a few per frame, and destroys those that scroll away.
 * Selling a deck card animates a coin label, removes its cell and slides the remaining cells from
 * their old spots into their new ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class DeckViewerScreen : OverlayScreen
    {
        /// <summary>
        /// Layout margins in canvas units. TopMargin leaves room for the header and tab bar above
        /// both the column and the grid.
        /// </summary>
        private const float SideMargin = 40f;
        private const float HeaderHeight = 104f;
        private const float TopMargin = 120f;
        private const float BottomMargin = 40f;

        /// <summary>
        /// Public tab ids. They are passed to TabBar, compared in SelectDeckTab and reused as keys
        /// in DescribeCollection.
        /// </summary>
        public const string TabCards = "cards";
        public const string TabItems = "items";
        public const string TabRoute = "route";
        public const string TabLevels = "levels";

        /// <summary>
        /// Pseudo-faction id for levels with no dominant faction. The '@' prefix keeps it apart
        /// from real faction ids in the same selection field.
        /// </summary>
        private const string OtherLevelsTab = "@other";

        private const float FactionColumnWidth = 380f;
        private const float ColumnGap = 24f;
        private const float FactionEntryHeight = 64f;
        private const float FactionEntrySpacing = 12f;
        private const float FactionIconSize = 48f;
        private const float FactionIconInset = 12f;
        private const float FactionLabelInset = 12f;
        private const float FactionIconShadowAlpha = 0.55f;
        /// <summary>
        /// Seconds for a faction entry to blend fully between idle and selected colours.
        /// </summary>
        private const float EntrySelectSec = 0.15f;

        private const float FactionLabelSize = 26f;
        private const float GridSpacing = 16f;
        private const float GridPadding = 20f;

        /// <summary>
        /// Every card view is shown at 55% inside its holder, and grid cells are sized at the same
        /// factor so the scaled view fills its cell.
        /// </summary>
        private const float DeckCardScale = 0.55f;
        /// <summary>
        /// Render-texture height passed to Card3D and ItemView3D setup.
        /// </summary>
        private const int DeckRtHeight = 384;
        private const float FallbackCardAspect = 0.72f;
        private const float ScrollSensitivity = 60f;

        private static readonly Color HeaderColor = Color.black;
        private static readonly Vector2 TabBarPosition = new Vector2(SideMargin, -20f);
        private static readonly Vector2 FactionIconShadowOffset = new Vector2(2f, -2f);
        private static readonly Color EntryIdleColor = new Color(0, 0, 0, 1f);
        private static readonly Color EntryIdleTextColor = Color.white;
        private static readonly Color CatalogTabFillColor = Color.white;
        private static readonly Color CatalogTabTextColor = Color.black;
        private static readonly Color PanelColor = new Color(0, 0, 0, 0.28f);
        private static readonly Vector2 CloseButtonPosition = new Vector2(-SideMargin, -30f);

        /// <summary>
        /// The one open screen. Open and OpenCollection return it instead of stacking a second
        /// overlay, and it is cleared in OnDestroyOverlay.
        /// </summary>
        private static DeckViewerScreen instance;

        private readonly System.Collections.Generic.List<FactionEntry> factionEntries =
            new System.Collections.Generic.List<FactionEntry>();

        /// <summary>
        /// Views that are currently built. Entries are added when a view is set up and removed when
        /// its holder is destroyed, so RenderingCount and the "views" count only see live views.
        /// </summary>
        private readonly System.Collections.Generic.List<ICardView> cards = new System.Collections.Generic.List<ICardView>();
        /// <summary>
        /// Records whether this screen hid the card screen, so closing restores it only in that
        /// case.
        /// </summary>
        private bool hidCardScreen;

        private RectTransform factionColumn;
        private RectTransform gridContent;
        private GridLayoutGroup grid;

        /// <summary>
        /// Tab and faction selection. They are kept in step by SelectDeckTab and SelectFaction and
        /// read by the grid builders.
        /// </summary>
        private string tab = TabCards;
        private string selectedFactionId;

        private RunTimeline timeline;
        private TabBar tabBar;

        public static string CurrentTab => instance != null ? instance.tab : null;

        public static RunTimeline CurrentTimeline => instance != null ? instance.timeline : null;

        public static bool IsOpen => instance != null;

        /// <summary>
        /// Pseudo-faction id for the bonus catalog entry, which exists only in collection mode.
        /// </summary>
        private const string BonusesTab = "@bonuses";

        private bool collectionMode;

        /// <summary>
        /// Lazy build limits: at most 2 cell contents per frame, and a second build only while the
        /// first has taken under 6 ms. Cells within 1.5 cell heights outside the viewport are kept
        /// built.
        /// </summary>
        private const int CellBuildsPerFrame = 2;
        private const float CellBuildBudgetMs = 6f;
        private const float CellKeepMargin = 1.5f;
        private const float FadeInSec = 0.25f;
        private const float SlideBackSec = 0.3f;
        private const float SellLabelRise = 90f;
        private const float SellLabelSec = 0.9f;
        private const float SellLabelSize = 56f;

        private RectTransform panelRect;
        private bool cellSized;
        private bool selling;
        /// <summary>
        /// Tab the faction column was last populated for, so it is rebuilt only when switching
        /// between cards and levels.
        /// </summary>
        private string columnTab;
        /// <summary>
        /// Faction selections remembered separately for the cards and levels tabs, so switching
        /// tabs restores each one.
        /// </summary>
        private string cardsSelection;
        private string levelsSelection;
        private readonly System.Collections.Generic.List<CellEntry> entries = new System.Collections.Generic.List<CellEntry>();
        /// <summary>
        /// Shared stopwatch that times only the BuildCellContent calls within one Update pass.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch buildClock = new System.Diagnostics.Stopwatch();

        public static DeckViewerScreen Open()
        {
            // A second call while a screen is open returns the existing one unchanged. A deck
            // request will not switch an open collection screen, and the reverse also holds.
            if (instance != null) return instance;
            var go = UiFactory.CreateOverlay("DeckViewerOverlay");
            // Returns null when the overlay could not be created, so callers must handle a missing
            // screen.
            if (go == null) return null;
            instance = go.AddComponent<DeckViewerScreen>();
            instance.hidCardScreen = CardScreenBase.SetHidden(true);
            instance.Build();
            return instance;
        }

        public static bool IsCollection => instance != null && instance.collectionMode;

        public static DeckViewerScreen OpenCollection()
        {
            if (instance != null) return instance;
            var go = UiFactory.CreateOverlay("CollectionOverlay");
            if (go == null) return null;
            instance = go.AddComponent<DeckViewerScreen>();
            // Mode must be set before Build, because the tab bar, faction column and entry sizes
            // all read collectionMode.
            instance.collectionMode = true;
            instance.hidCardScreen = CardScreenBase.SetHidden(true);
            instance.Build();
            return instance;
        }

        /// <summary>
        /// Runs the faction-entry colour animation, then manages the grid cells. It builds content
        /// for visible empty cells under the budget, destroys content that scrolled out of range,
        /// and advances each built cell's fade-in and slide-back.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            TickEntries();
            if (gridContent == null || panelRect == null || entries.Count == 0) return;
            float cell = grid.cellSize.y;
            // A cell height of 1 or less means layout has not produced usable sizes yet, so
            // visibility cannot be judged.
            if (cell <= 1f) return;

            // The content's pivot is at its top, so its y position grows as the user scrolls down
            // and equals how far the view has moved from the top.
            float viewTop = gridContent.anchoredPosition.y;
            float viewHeight = panelRect.rect.height;
            float margin = cell * CellKeepMargin;

            int buildsThisFrame = 0;
            float frameDt = Time.unscaledDeltaTime;
            buildClock.Reset();
            for (int i = 0; i < entries.Count; i++)
            {
                CellEntry e = entries[i];
                if (e.Cell == null || e.Sold) continue;
                // The negated cell y is treated as the cell's distance below the content top.
                // Example: cell 200, margin 300, viewTop 0, viewHeight 800 gives visible when
                // cellTop < 1100 and cellTop + 200 > -300.
                float cellTop = -e.Cell.anchoredPosition.y;
                bool visible = cellTop < viewTop + viewHeight + margin && cellTop + cell > viewTop - margin;
                if (visible && e.Holder == null && buildsThisFrame < CellBuildsPerFrame)
                {
                    // The first build each frame always runs, even if it is slow. A second one
                    // runs only if the time spent so far is under 6 ms. The stopwatch runs only
                    // around builds, so the time spent on the loop itself is not counted.
                    if (buildsThisFrame == 0 || buildClock.Elapsed.TotalMilliseconds < CellBuildBudgetMs)
                    {
                        buildClock.Start();
                        BuildCellContent(e);
                        buildClock.Stop();
                        buildsThisFrame++;
                    }
                }
                else if (!visible && e.Holder != null)
                {
                    DestroyCellContent(e);
                }
                // Fade and slide apply only to built content. An unbuilt cell keeps its Offset
                // until it is built again.
                if (e.Holder == null) continue;
                if (e.FadeT < 1f)
                {
                    // Alpha rises linearly over 0.25 s of unscaled time. Example: at 60 fps each
                    // frame adds about 0.067.
                    e.FadeT = Mathf.Min(1f, e.FadeT + frameDt / FadeInSec);
                    if (e.Group != null) e.Group.alpha = e.FadeT;
                }
                if (e.Offset != Vector2.zero)
                {
                    // The step is proportional to the remaining distance, which gives an
                    // exponential ease. Example: offset 100 and dt 0.016 give a step of
                    // 100*0.016/0.3*3 = 16, leaving 84. The 0.01 floor keeps tiny offsets moving.
                    e.Offset = Vector2.MoveTowards(e.Offset, Vector2.zero, Mathf.Max(0.01f, e.Offset.magnitude) * frameDt / SlideBackSec * 3f);
                    // Snaps to zero below half a unit so the proportional step cannot crawl
                    // forever.
                    if (e.Offset.magnitude < 0.5f) e.Offset = Vector2.zero;
                    ((RectTransform)e.Holder.transform).anchoredPosition = e.Offset;
                }
            }
        }

        /// <summary>
        /// Creates the centred, scaled holder and its content for one cell. It tries a 3D view
        /// first and falls back to a text label when 3D is unavailable or setup fails. Content
        /// starts transparent and is faded in by Update.
        /// </summary>
        private void BuildCellContent(CellEntry e)
        {
            var holderGo = new GameObject("ScaleHolder", typeof(RectTransform));
            holderGo.transform.SetParent(e.Cell, false);
            var holderRect = holderGo.GetComponent<RectTransform>();
            holderRect.pivot = holderRect.anchorMin = holderRect.anchorMax = new Vector2(0.5f, 0.5f);
            holderRect.sizeDelta = Vector2.zero;
            // Starts at the entry's current Offset, so a rebuild during a slide-back keeps its
            // place.
            holderRect.anchoredPosition = e.Offset;
            holderGo.transform.localScale = Vector3.one * DeckCardScale;
            e.Holder = holderGo;
            e.Group = holderGo.AddComponent<CanvasGroup>();
            e.Group.alpha = 0f;
            e.FadeT = 0;

            // Stretched layer handed to the 3D views as the parent for their shadow, placed under
            // the view in sibling order.
            var shadowLayer = new GameObject("ShadowLayer", typeof(RectTransform));
            shadowLayer.transform.SetParent(holderGo.transform, false);
            UiFactory.Stretch(shadowLayer.GetComponent<RectTransform>());

            ICardView view = null;
            if (e.Item != null)
            {
                if (Card3D.Available) view = BuildItemCell(holderGo.transform, e.Item, shadowLayer);
                // Locked items show "?" as their label but still show their description.
                if (view == null) BuildTextCell(holderGo.transform, e.Item.Locked ? "?" : e.Item.Label, e.Item.Description);
            }
            else
            {
                // Only run-deck unit cells can be sold. Collection cells and bonus cells (null
                // UnitId) never get a click handler.
                bool sellable = !collectionMode && e.UnitId != null && RoguelikeFlow.CanSell(RoguelikeFlow.Session);
                if (e.Choice.Use3DCard && Card3D.Available)
                {
                    // The lambda captures the entry, so the click sells that cell even after the
                    // grid has been rearranged.
                    var card = BuildDeckCard(holderGo.transform, e.Choice, shadowLayer, sellable ? (UnityAction)(() => Sell(e)) : null);
                    e.Card = card;
                    view = card;
                }
                if (view == null) BuildTextCell(holderGo.transform, e.Choice);
            }
            e.View = view;

            // The first view that builds fixes the grid's cell size. cellSized is never cleared
            // here, so later views, including those on other tabs, reuse that size. The layout is
            // rebuilt at once so Update's visibility test uses the new positions.
            if (view != null && !cellSized)
            {
                cellSized = true;
                grid.cellSize = CellSize(view);
                LayoutRebuilder.ForceRebuildLayoutImmediate(gridContent);
            }
        }

        /// <summary>
        /// Tears down only the built content. The empty cell stays in the grid so layout and scroll
        /// height do not change when a card scrolls out of view.
        /// </summary>
        private void DestroyCellContent(CellEntry e)
        {
            if (e.View != null) cards.Remove(e.View);
            if (e.Holder != null) Destroy(e.Holder);
            e.Holder = null;
            e.Card = null;
            e.View = null;
            e.Group = null;
        }

        /// <summary>
        /// Ignores clicks while a sale is animating or on an already sold cell. The animation
        /// starts only when RoguelikeFlow.SellUnit reports success.
        /// </summary>
        private void Sell(CellEntry e)
        {
            if (selling || e == null || e.Sold || e.UnitId == null) return;
            if (!RoguelikeFlow.SellUnit(e.UnitId)) return;
            StartCoroutine(SellRoutine(e));
        }

        /// <summary>
        /// Sells the index-th built, unsold unit cell, counted in grid order. It returns true only
        /// if this call started a sale, detected by selling going from false to true.
        /// StartCoroutine runs the routine up to its first yield, so the flag is already set when
        /// Sell returns.
        /// </summary>
        public static bool SimulateSell(int index)
        {
            if (instance == null || instance.collectionMode) return false;
            var alive = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(instance.entries,
                x => x.Holder != null && x.UnitId != null && !x.Sold));
            if (index < 0 || index >= alive.Count) return false;
            bool was = instance.selling;
            instance.Sell(alive[index]);
            return instance.selling && !was;
        }

        /// <summary>
        /// Plays the sale, then removes the cell. The card is hidden at once, a coin label rises
        /// and fades over 0.9 s, and the cell is destroyed. The remaining cells are moved back
        /// visually by their layout shift, so Update can slide them into their new places.
        /// </summary>
        private IEnumerator SellRoutine(CellEntry e)
        {
            selling = true;
            // Marking Sold first makes Update skip this cell, so it is neither rebuilt nor
            // destroyed during the animation.
            e.Sold = true;
            if (e.Card != null) e.Card.HideWithShadow();
            else if (e.Holder != null) e.Holder.SetActive(false);

            var label = BuildSellLabel(e.Cell);
            float t = 0f;
            Vector2 start = label.anchoredPosition;
            var labelGroup = label.GetComponent<CanvasGroup>();
            while (t < 1f)
            {
                // The label is gone if the grid was cleared or the screen closed mid-animation.
                // The sell lock is released so later sales still work.
                if (label == null)
                {
                    selling = false;
                    yield break;
                }
                t += Time.unscaledDeltaTime / SellLabelSec;
                float p = Mathf.Clamp01(t);
                // Ease-out rise of 90 units, with alpha falling as 1-p². Example: p = 0.5 gives a
                // rise of 90*0.75 = 67.5 and alpha 0.75.
                label.anchoredPosition = start + Vector2.up * (SellLabelRise * (1f - (1f - p) * (1f - p)));
                labelGroup.alpha = 1f - p * p;
                yield return null;
            }
            Destroy(label.gameObject);

            // Snapshots every cell's position before removal. Keys are entry references, so the
            // lookup below matches each surviving entry.
            var before = System.Linq.Enumerable.ToDictionary(entries, x => x, x => x.Cell != null ? x.Cell.anchoredPosition : Vector2.zero);
            entries.Remove(e);
            DestroyCellContent(e);
            if (e.Cell != null)
            {
                // Detaching first takes the cell out of layout at once, because Destroy only takes
                // effect at the end of the frame.
                e.Cell.SetParent(null, false);
                Destroy(e.Cell.gameObject);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(gridContent);
            foreach (var x in entries)
            {
                if (x.Cell == null || !before.TryGetValue(x, out Vector2 pos)) continue;
                // Adds old position minus new position to the offset, so each cell still appears
                // where it was. Example: a cell that moved left by 200 gets +200 in x and then
                // slides back.
                x.Offset += pos - x.Cell.anchoredPosition;
                if (x.Holder != null) ((RectTransform)x.Holder.transform).anchoredPosition = x.Offset;
            }

            // When no more sales are allowed after this one, every unit choice is rebuilt as
            // non-sellable. Built cells are recreated, so their click handlers are dropped.
            if (!RoguelikeFlow.CanSell(RoguelikeFlow.Session))
            {
                foreach (var left in entries)
                {
                    if (left.UnitId == null) continue;
                    left.Choice = RoguelikeFlow.BuildDeckUnitChoice(left.UnitId, CardPools.GetUnit(left.UnitId), false);
                    if (left.Holder != null)
                    {
                        DestroyCellContent(left);
                        BuildCellContent(left);
                    }
                }
            }
            selling = false;
        }

        /// <summary>
        /// Builds the "+amount" text and coin icon centred on the cell. The row is 160 + 10 + 50.4
        /// wide, the text is pinned to its left edge and the coin to its right edge. The coin is
        /// skipped when CoinHud has no sprite.
        /// </summary>
        private static RectTransform BuildSellLabel(RectTransform cell)
        {
            var row = new GameObject("SellReward", typeof(RectTransform), typeof(CanvasGroup));
            row.transform.SetParent(cell, false);
            var rowRect = row.GetComponent<RectTransform>();
            rowRect.pivot = rowRect.anchorMin = rowRect.anchorMax = new Vector2(0.5f, 0.5f);
            rowRect.anchoredPosition = Vector2.zero;
            float coin = 36f * 1.4f;
            float spacing2 = 10f;
            float amountWidth = 160f;
            rowRect.sizeDelta = new Vector2(amountWidth + spacing2 + coin, 66f);

            var amount = UiFactory.CreateText(rowRect, "Amount",
                "+" + 10.ToString(), SellLabelSize, Vector2.zero, new Vector2(amountWidth, 66f),
                TextAlignmentOptions.Right);
            var amountRect = amount.rectTransform;
            amountRect.pivot = amountRect.anchorMin = amountRect.anchorMax = new Vector2(0f, 0.5f);
            amountRect.anchoredPosition = Vector2.zero;
            amount.color = CoinHud.IconColor;

            var sprite = CoinHud.CoinSprite;
            if (sprite != null)
            {
                var coinGo = new GameObject("Coin", typeof(RectTransform), typeof(Image));
                coinGo.transform.SetParent(rowRect, false);
                var coinRect = coinGo.GetComponent<RectTransform>();
                coinRect.pivot = coinRect.anchorMin = coinRect.anchorMax = new Vector2(1f, 0.5f);
                coinRect.anchoredPosition = Vector2.zero;
                coinRect.sizeDelta = new Vector2(coin, coin);
                var img = coinGo.GetComponent<Image>();
                img.sprite = sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
                img.color = CoinHud.IconColor;
            }
            return rowRect;
        }

        /// <summary>
        /// Collection mode lists more faction entries, so it compacts them: height 48 instead of
        /// 64, spacing 6 instead of 12, icon 36 instead of 48.
        /// </summary>
        private float EntryHeight => collectionMode ? FactionIconSize : FactionEntryHeight;

        private float EntrySpacing => collectionMode ? FactionEntrySpacing * 0.5f : FactionEntrySpacing;

        private float EntryIconSize => collectionMode ? FactionIconSize * 0.75f : FactionIconSize;

        public static void CloseIfOpen()
        {
            if (instance != null) instance.Close();
        }

        /// <summary>
        /// Order matters here. The faction column and grid panel must exist before SelectDeckTab,
        /// which toggles and resizes them and fills the grid.
        /// </summary>
        private void Build()
        {
            MenuAudio.EnsureMenuMusic();
            BuildHeader();
            BuildCloseButton();
            BuildTabBar();
            BuildFactionColumn();
            BuildGridPanel();
            SelectDeckTab(TabCards);
            OnBack = Close;
        }

        private void BuildHeader()
        {
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image));
            header.transform.SetParent(transform, false);
            var hr = header.GetComponent<RectTransform>();
            hr.anchorMin = new Vector2(0f, 1f);
            hr.anchorMax = new Vector2(1f, 1f);
            hr.pivot = new Vector2(0.5f, 1f);
            hr.anchoredPosition = Vector2.zero;
            hr.sizeDelta = new Vector2(0f, HeaderHeight);
            var image = header.GetComponent<Image>();
            image.color = HeaderColor;
            image.raycastTarget = true;
        }


        /// <summary>
        /// Cards and items are always present. The third tab is ROUTE for a run and LEVELS for the
        /// collection.
        /// </summary>
        private void BuildTabBar()
        {
            var tabs = new System.Collections.Generic.List<TabBar.Tab>
            {
                new TabBar.Tab { Id = TabCards, IconLoader = DeckTabIcons.Cards(), Label = "CARDS" },
                new TabBar.Tab { Id = TabItems, IconLoader = DeckTabIcons.Items(), Label = "ITEMS" }
            };
            if (!collectionMode)
                tabs.Add(new TabBar.Tab { Id = TabRoute, IconLoader = DeckTabIcons.Route(), Label = "ROUTE" });
            else
                tabs.Add(new TabBar.Tab { Id = TabLevels, IconLoader = DeckTabIcons.Levels(), Label = "LEVELS" });
            tabBar = TabBar.Create(transform, TabBarPosition, tabs, SelectDeckTab);
        }

        /// <summary>
        /// Switches the visible tab and rebuilds everything that depends on it. Ids that are
        /// unknown or wrong for the mode fall back to cards, so "route" in collection mode shows
        /// cards. Any open timeline is destroyed first.
        /// </summary>
        private void SelectDeckTab(string id)
        {
            if (id != TabCards && id != TabItems && id != TabRoute && id != TabLevels) id = TabCards;
            if (id == TabRoute && collectionMode) id = TabCards;
            if (id == TabLevels && !collectionMode) id = TabCards;
            tab = id;
            if (tabBar != null) tabBar.Select(id, false);
            if (timeline != null)
            {
                Destroy(timeline.gameObject);
                timeline = null;
            }

            // Cards and levels both use the faction column. Items uses only the grid, and route
            // uses only the timeline.
            bool cardSelection = id == TabCards || id == TabLevels;
            if (cardSelection && columnTab != id) PopulateFactionColumn(id);
            if (cardSelection)
            {
                selectedFactionId = id == TabLevels ? levelsSelection : cardsSelection;
                // Collection mode never shows an unfiltered grid, so with nothing remembered it
                // selects the first entry in the column.
                if (selectedFactionId == null && collectionMode && factionEntries.Count > 0)
                    selectedFactionId = factionEntries[0].FactionId;
            }
            if (factionColumn != null) factionColumn.gameObject.SetActive(cardSelection);
            if (panelRect != null)
            {
                panelRect.gameObject.SetActive(id != TabRoute);
                // Shifts the grid's left edge past the column when the column is shown: 40 + 380 +
                // 24 = 444, otherwise 40.
                panelRect.offsetMin = new Vector2(cardSelection ? SideMargin + FactionColumnWidth + ColumnGap : SideMargin, BottomMargin);
            }

            if (id == TabRoute)
            {
                var area = transform as RectTransform;
                float areaHeight = area != null ? area.rect.height : 1080f;
                float desiredCenterY = -BottomMargin;
                // The timeline is centred 40 units below the screen centre. areaHeight is used
                // only in the warning text.
                timeline = RunTimeline.Create(transform, RoguelikeFlow.Session, new Vector2(0f, desiredCenterY));
                if (timeline == null) Log.Warn("Route tab: no timeline (no session?) at height " + areaHeight);
                // The grid is cleared so the hidden panel keeps no cell contents for Update to
                // process.
                ClearGrid();
                return;
            }

            if (cardSelection) SelectFaction(selectedFactionId);
            else RebuildGrid();
        }

        /// <summary>
        /// Releases the static slot only if it still points at this screen, and shows the card
        /// screen again only if Open hid it.
        /// </summary>
        protected override void OnDestroyOverlay()
        {
            if (instance == this) instance = null;
            if (hidCardScreen) CardScreenBase.SetHidden(false);
            // Coroutines on this component stop once it is destroyed, so the one-frame delay runs
            // on the runner. Without a runner the pool is trimmed at once.
            if (RoguelikeRunner.Instance != null)
                RoguelikeRunner.Instance.StartCoroutine(TrimPoolNextFrame());
            else PreviewRig.TrimRtPool();
        }

        /// <summary>
        /// Waiting one frame lets the Destroy calls on this overlay's views take effect before the
        /// render-texture pool is trimmed.
        /// </summary>
        private static IEnumerator TrimPoolNextFrame()
        {
            yield return null;
            PreviewRig.TrimRtPool();
        }

        /// <summary>
        /// Prefers a clone of the menu's button style, sized to its "X" label and pinned to the
        /// top-right corner. If cloning fails, it builds a plain dark 64x64 button in the same
        /// spot.
        /// </summary>
        private void BuildCloseButton()
        {
            var clone = UiFactory.CloneMenuButton(transform, "CloseButton", "X", Close, CloseButtonPosition);
            if (clone != null)
            {
                var rt = clone.GetComponent<RectTransform>();
                UiFactory.FitButtonToLabel(clone, SellLabelSize, 0f, rt.sizeDelta.y);
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.anchoredPosition = CloseButtonPosition;
                return;
            }

            var go = new GameObject("CloseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(transform, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.anchoredPosition = CloseButtonPosition;
            rect.sizeDelta = new Vector2(FactionEntryHeight, FactionEntryHeight);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            go.GetComponent<Button>().onClick.AddListener(Close);
            UiFactory.CreateText(go.transform, "Label", "X", 34f, Vector2.zero,
                new Vector2(FactionEntryHeight, FactionEntryHeight), TextAlignmentOptions.Center);
        }

        /// <summary>
        /// The column is anchored to the left edge and stretched vertically between the bottom
        /// margin and the top margin, with a fixed width of 380.
        /// </summary>
        private void BuildFactionColumn()
        {
            var go = new GameObject("FactionColumn", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            factionColumn = go.GetComponent<RectTransform>();
            factionColumn.anchorMin = new Vector2(0f, 0f);
            factionColumn.anchorMax = new Vector2(0f, 1f);
            factionColumn.pivot = new Vector2(0f, 1f);
            factionColumn.offsetMin = new Vector2(SideMargin, BottomMargin);
            factionColumn.offsetMax = new Vector2(SideMargin + FactionColumnWidth, -TopMargin);

            PopulateFactionColumn(TabCards);
        }

        /// <summary>
        /// Replaces the column's entries for the given tab. Levels get one entry per dominant
        /// faction plus OTHER when needed. The collection gets every playable faction plus BONUSES,
        /// and a run gets only the factions in its deck.
        /// </summary>
        private void PopulateFactionColumn(string forTab)
        {
            columnTab = forTab;
            factionEntries.Clear();

            // Destroy is deferred, so the old children linger until the end of the frame. New
            // entries are positioned by row, and factionEntries is rebuilt from empty, so
            // selection lookups only see the new entries.
            for (int i = factionColumn.childCount - 1; i >= 0; i--)
                Destroy(factionColumn.GetChild(i).gameObject);

            if (forTab == TabLevels)
            {
                var factions = LevelFactions();
                for (int i = 0; i < factions.Count; i++)
                    BuildFactionEntry(factions[i], i);
                // OTHER is added only when at least one ranked level has no dominant faction,
                // matching LevelOwnerId's fallback.
                bool otherLevels = System.Linq.Enumerable.Any(CardPools.RankedLevels(),
                    e => CardPools.DominantFaction(e.Level) == null);
                if (otherLevels)
                    BuildFactionEntry(null, factions.Count, OtherLevelsTab, "OTHER");
                return;
            }

            if (collectionMode)
            {
                var playable = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(CardPools.PlayableFactions(), f => f.index));
                for (int i = 0; i < playable.Count; i++) BuildFactionEntry(playable[i], i);
                BuildFactionEntry(null, playable.Count, BonusesTab, "BONUSES");
                return;
            }

            var inDeck = FactionsInDeck();
            for (int i = 0; i < inDeck.Count; i++) BuildFactionEntry(inDeck[i], i);
        }

        /// <summary>
        /// Collects the distinct non-null dominant factions of all ranked levels, ordered by
        /// faction index.
        /// </summary>
        private static System.Collections.Generic.List<Landfall.TABS.Faction> LevelFactions()
        {
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(CardPools.RankedLevels(),
                    e => CardPools.DominantFaction(e.Level)),
                f => f != null)),
                f => f.index));
        }

        /// <summary>
        /// Maps a level to the column entry id it is listed under, so BuildCollectionCells can
        /// filter by the selected entry.
        /// </summary>
        private static string LevelOwnerId(Landfall.TABS.Workshop.TABSCampaignLevelAsset level)
        {
            var faction = CardPools.DominantFaction(level);
            return faction != null ? FactionBonuses.IdOf(faction) : OtherLevelsTab;
        }

        /// <summary>
        /// Combines factions of units held at a count above zero with factions that have bonuses
        /// this run. The HashSet removes duplicates, and ids that FactionBonuses.Find cannot
        /// resolve are dropped. The result is ordered by faction index.
        /// </summary>
        private static System.Collections.Generic.List<Landfall.TABS.Faction> FactionsInDeck()
        {
            RoguelikeSession session = RoguelikeFlow.Session;
            var ids = new System.Collections.Generic.HashSet<string>();
            if (session != null && session.UnitCounts != null)
            {
                foreach (var kv in session.UnitCounts)
                {
                    if (kv.Value <= 0) continue;
                    string factionId = FactionBonuses.FactionIdOfUnit(kv.Key);
                    if (factionId != null) ids.Add(factionId);
                }
            }
            foreach (string bonusFaction in FactionBonuses.FactionIdsWithBonuses(session)) ids.Add(bonusFaction);
            var factions = new System.Collections.Generic.List<Landfall.TABS.Faction>();
            foreach (string id in ids)
            {
                Landfall.TABS.Faction faction = FactionBonuses.Find(id);
                if (faction != null) factions.Add(faction);
            }
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(factions, f => f.index));
        }

        /// <summary>
        /// Creates one clickable column row. Rows are placed absolutely: row 2 outside the
        /// collection sits at y = -2*(64+12) = -152. A null faction builds a text-only tab entry
        /// that uses tabId as its selection id.
        /// </summary>
        private void BuildFactionEntry(Landfall.TABS.Faction faction, int row, string tabId = null, string tabLabel = null)
        {
            string id = faction != null ? FactionBonuses.IdOf(faction) : tabId;
            var go = new GameObject("Faction_" + (faction != null ? faction.Entity.Name : tabLabel ?? "Tab"),
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(factionColumn, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(FactionColumnWidth, EntryHeight);
            rect.anchoredPosition = new Vector2(0f, -row * (EntryHeight + EntrySpacing));

            var quad = go.GetComponent<Image>();
            quad.color = EntryIdleColor;

            Color fill = CatalogTabFillColor;
            Color selText = CatalogTabTextColor;
            // Faction rows fill with the faction colour forced opaque and keep white text. Tab
            // rows fill white with black text when selected.
            if (faction != null)
            {
                fill = faction.m_FactionColor;
                fill.a = 1f;
                selText = EntryIdleTextColor;
            }

            // ColumnGap is reused as the left space before the label. With an icon the label
            // starts at 24 + icon size and is 380 - start - 12 wide.
            float icon = ColumnGap;
            if (faction != null)
            {
                icon += EntryIconSize;
                BuildFactionIcon(rect, faction, EntryIconSize);
            }

            var label = UiFactory.CreateText(rect, "Label",
                faction != null ? SafeLocalize(faction.Entity.Name) : tabLabel ?? "",
                FactionLabelSize, Vector2.zero, new Vector2(FactionColumnWidth - icon - FactionLabelInset, EntryHeight),
                TextAlignmentOptions.Left);
            var labelRect = label.GetComponent<RectTransform>();
            labelRect.pivot = labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
            labelRect.anchoredPosition = new Vector2(icon, 0);

            string captured = id;
            go.GetComponent<Button>().onClick.AddListener(() => OnFactionClicked(captured));

            var entry = new FactionEntry { FactionId = id, Quad = quad, Label = label, FillColor = fill, SelectedTextColor = selText };
            factionEntries.Add(entry);
            ApplyEntryLook(entry);
        }

        /// <summary>
        /// SmoothStep eases the linear Sel value, so the colour change starts and ends gently.
        /// </summary>
        private static void ApplyEntryLook(FactionEntry entry)
        {
            float sel = Mathf.SmoothStep(0f, 1f, entry.Sel);
            if (entry.Quad != null)
                entry.Quad.color = Color.Lerp(EntryIdleColor, entry.FillColor, sel);
            if (entry.Label != null)
                entry.Label.color = Color.Lerp(EntryIdleTextColor, entry.SelectedTextColor, sel);
        }

        /// <summary>
        /// Moves each entry's Sel toward 1 for the selected id and 0 for the others, over
        /// EntrySelectSec of unscaled time. Settled entries are skipped, so their colours are not
        /// reapplied every frame.
        /// </summary>
        private void TickEntries()
        {
            float step = Time.unscaledDeltaTime / EntrySelectSec;
            foreach (var entry in factionEntries)
            {
                float target = entry.FactionId == selectedFactionId ? 1f : 0f;
                if (!Mathf.Approximately(entry.Sel, target))
                {
                    entry.Sel = Mathf.MoveTowards(entry.Sel, target, step);
                    ApplyEntryLook(entry);
                }
            }
        }

        private void OnFactionClicked(string factionId)
        {
            // In a run, clicking the selected faction again clears the filter. A null id shows all
            // owned units, because OwnedUnitInstances ignores an empty filter. The collection
            // keeps one faction selected.
            if (!collectionMode && factionId == selectedFactionId) factionId = null;
            SelectFaction(factionId);
        }

        private static void BuildFactionIcon(RectTransform parent, Landfall.TABS.Faction faction, float size)
        {
            var go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(FactionIconInset, 0f);
            rect.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            // The icon stays hidden until the sprite loads. The callback returns early if the
            // image was destroyed in the meantime or no sprite arrived.
            image.enabled = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, FactionIconShadowAlpha);
            shadow.effectDistance = FactionIconShadowOffset;
            faction.Entity.GetSpriteIconAsync(sprite =>
            {
                if (image == null || sprite == null) return;
                image.sprite = sprite;
                image.enabled = true;
            });
        }

        /// <summary>
        /// Returns the key itself when the localizer gives an empty result or throws, so labels are
        /// never blank.
        /// </summary>
        private static string SafeLocalize(string key)
        {
            try
            {
                string text = Localizer.GetSinglePhrase(key);
                return string.IsNullOrEmpty(text) ? key : text;
            }
            catch (Exception)
            {
                return key;
            }
        }

        /// <summary>
        /// Accepts a tab id or a faction id. Any other value selects that faction on the cards tab,
        /// and "all" clears the filter. The value is stored before SelectDeckTab, which reads
        /// cardsSelection back.
        /// </summary>
        public void SelectTab(string id)
        {
            if (id == TabCards || id == TabItems || id == TabRoute || id == TabLevels)
            {
                SelectDeckTab(id);
                return;
            }
            cardsSelection = id == "all" ? null : id;
            SelectDeckTab(TabCards);
        }

        /// <summary>
        /// Remembers the choice for whichever of the cards or levels tabs is active, then rebuilds
        /// the grid with the new filter.
        /// </summary>
        private void SelectFaction(string factionId)
        {
            selectedFactionId = factionId;
            if (tab == TabLevels) levelsSelection = factionId;
            else cardsSelection = factionId;
            RebuildGrid();
        }

        /// <summary>
        /// The panel is its own ScrollRect viewport and clips with RectMask2D. Its content is
        /// anchored to the top, stretched horizontally, and grows vertically to the grid's
        /// preferred height. The flexible constraint lets the panel width decide the column count.
        /// </summary>
        private void BuildGridPanel()
        {
            var panel = new GameObject("DeckPanel", typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(RectMask2D));
            panel.transform.SetParent(transform, false);
            var panelRect = panel.GetComponent<RectTransform>();
            this.panelRect = panelRect;
            panelRect.anchorMin = new Vector2(0f, 0f);
            panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.offsetMin = new Vector2(SideMargin + FactionColumnWidth + ColumnGap, BottomMargin);
            panelRect.offsetMax = new Vector2(-SideMargin, -TopMargin);
            panel.GetComponent<Image>().color = PanelColor;

            var content = new GameObject("Content", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(panel.transform, false);
            gridContent = content.GetComponent<RectTransform>();
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            gridContent.offsetMin = new Vector2(0f, 0f);
            gridContent.offsetMax = new Vector2(0f, 0f);

            grid = content.GetComponent<GridLayoutGroup>();
            grid.spacing = new Vector2(GridSpacing, GridSpacing);
            grid.padding = new RectOffset((int)GridPadding, (int)GridPadding, (int)GridPadding, (int)GridPadding);
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.constraint = GridLayoutGroup.Constraint.Flexible;
            grid.cellSize = CellSize(null);
            var fitter = content.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;


            var scroll = panel.GetComponent<ScrollRect>();
            scroll.content = gridContent;
            scroll.viewport = panelRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = ScrollSensitivity;
        }

        /// <summary>
        /// Falls back to a 0.72 aspect at the 3D card's visible height when no view exists. Either
        /// size is multiplied by 0.55 to match the holder scale.
        /// </summary>
        private static Vector2 CellSize(ICardView sample)
        {
            Vector2 unscaled = sample != null
                ? sample.VisibleCardSize
                : new Vector2(Card3D.VisibleUiHeight * FallbackCardAspect, Card3D.VisibleUiHeight);
            return unscaled * DeckCardScale;
        }

        /// <summary>
        /// Children are detached before Destroy so a layout rebuild in the same frame ignores them.
        /// Both lists are emptied, so Update stops touching the old entries.
        /// </summary>
        private void ClearGrid()
        {
            if (gridContent == null) return;
            for (int i = gridContent.childCount - 1; i >= 0; i--)
            {
                var child = gridContent.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
            cards.Clear();
            entries.Clear();
        }

        /// <summary>
        /// Refills the grid with empty cell slots for the active tab and mode and scrolls back to
        /// the top. The layout is rebuilt at once so Update can test cell positions in the same
        /// frame.
        /// </summary>
        private void RebuildGrid()
        {
            ClearGrid();
            if (tab == TabItems) BuildItemCells();
            else if (collectionMode) BuildCollectionCells();
            else BuildDeckCells();
            if (!cellSized) grid.cellSize = CellSize(null);
            gridContent.anchoredPosition = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridContent);
        }

        /// <summary>
        /// Unit cells come first, one per owned copy, followed by the selected faction's bonus
        /// picks. Whether units can be sold is checked once for the whole pass.
        /// </summary>
        private void BuildDeckCells()
        {
            RoguelikeSession session = RoguelikeFlow.Session;
            bool sellable = RoguelikeFlow.CanSell(session);
            foreach (string unitId in OwnedUnitInstances(session, selectedFactionId))
                BuildCardCell(RoguelikeFlow.BuildDeckUnitChoice(unitId, CardPools.GetUnit(unitId), sellable), unitId);
            foreach (FactionBonusPick pick in FactionBonuses.PicksFor(session, selectedFactionId))
                BuildCardCell(RoguelikeFlow.BuildBonusChoice(pick));
        }

        private void BuildItemCells()
        {
            if (collectionMode)
            {
                // OrderByDescending on a bool puts owned items first. The sort is stable, so
                // catalog order is kept within the owned and unowned groups.
                foreach (var def in System.Linq.Enumerable.OrderByDescending(ItemCatalog.All, d => CollectionStore.HasItem(d.Id)))
                    BuildItemCellEntry(RoguelikeFlow.BuildCollectionItemChoice(def));
                return;
            }
            RoguelikeSession session = RoguelikeFlow.Session;
            if (session == null || session.Items == null) return;
            // Duplicate ids in the session give one cell per copy. Ids missing from the catalog
            // are skipped.
            foreach (string id in session.Items)
            {
                ItemDef def = ItemCatalog.ById(id);
                if (def != null) BuildItemCellEntry(RoguelikeFlow.BuildItemChoice(def, false));
            }
        }

        /// <summary>
        /// Adds only an empty slot. Its view is built by Update once the slot scrolls near the
        /// viewport.
        /// </summary>
        private void BuildItemCellEntry(ItemChoice choice)
        {
            var go = new GameObject("DeckCell", typeof(RectTransform));
            go.transform.SetParent(gridContent, false);
            entries.Add(new CellEntry { Cell = go.GetComponent<RectTransform>(), Item = choice });
        }

        /// <summary>
        /// Fills the collection grid for the selected entry. BONUSES shows every bonus, a levels
        /// entry shows the levels it owns, and a faction shows its roster. In each case owned
        /// entries come first, and an unresolved faction leaves the grid empty.
        /// </summary>
        private void BuildCollectionCells()
        {
            if (selectedFactionId == BonusesTab)
            {
                foreach (FactionBonusDef def in System.Linq.Enumerable.OrderByDescending(FactionBonusCatalog.All, d => CollectionStore.HasBonus(d.Id)))
                    BuildCardCell(RoguelikeFlow.BuildCollectionBonusChoice(def));
                return;
            }
            if (tab == TabLevels)
            {
                foreach (var entry in System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(CardPools.RankedLevels(), e => LevelOwnerId(e.Level) == selectedFactionId),
                             e => CollectionStore.HasLevel(CardPools.IdToString(e.Level.Entity.GUID))))
                    BuildCardCell(RoguelikeFlow.BuildCollectionLevelChoice(entry.Level));
                return;
            }
            Landfall.TABS.Faction faction = FactionBonuses.Find(selectedFactionId);
            if (faction == null) return;
            foreach (string id in System.Linq.Enumerable.OrderByDescending(CardPools.RosterUnitIds(faction), CollectionStore.HasUnit))
                BuildCardCell(RoguelikeFlow.BuildCollectionUnitChoice(id, CardPools.GetUnit(id)));
        }

        /// <summary>
        /// Snapshot of collection progress and screen state as plain dictionaries. Per-faction
        /// counts compare each playable roster against the stored unit ids. Screen fields read 0 or
        /// null when no screen is open.
        /// </summary>
        public static Dictionary<string, object> DescribeCollection()
        {
            CollectionData data = CollectionStore.Data;
            var factions = new List<object>();
            int unitsTotal = 0;
            foreach (Landfall.TABS.Faction faction in CardPools.PlayableFactions())
            {
                List<string> roster = CardPools.RosterUnitIds(faction);
                unitsTotal += roster.Count;
                factions.Add(new Dictionary<string, object>
                {
                    { "name", faction.Entity.Name },
                    { "collected", System.Linq.Enumerable.Count(roster, id => data.Units.Contains(id)) },
                    { "total", roster.Count }
                });
            }
            return new Dictionary<string, object>
            {
                { "open", IsCollection },
                { "tab", instance != null ? instance.tab : null },
                { "selected", instance != null ? instance.selectedFactionId : null },
                { TabCards, instance != null ? instance.cards.Count : 0 },
                { "rendering", instance != null ? instance.RenderingCount() : 0 },
                { "cells", instance != null ? instance.entries.Count : 0 },
                { "scrollY", instance != null ? instance.ScrollY : 0f },
                { "scrollMax", instance != null ? instance.ScrollMax : 0f },
                { "units", data.Units.Count }, { "unitsTotal", unitsTotal },
                { "bonuses", data.Bonuses.Count }, { "bonusesTotal", FactionBonusCatalog.All.Count },
                { TabLevels, data.Levels.Count }, { "levelsTotal", CardPools.RankedLevels().Count },
                { TabItems, data.Items.Count }, { "itemsTotal", ItemCatalog.All.Count },
                { "factions", factions },
                { "path", CollectionStore.SavePath }
            };
        }

        /// <summary>
        /// Snapshot of the screen's state, including views still rendering and the shared
        /// render-texture pool size.
        /// </summary>
        public static Dictionary<string, object> Describe()
        {
            return new Dictionary<string, object>
            {
                { "open", IsOpen },
                { "collection", IsCollection },
                { "tab", instance != null ? instance.tab : null },
                { "selected", instance != null ? instance.selectedFactionId : null },
                { "cells", instance != null ? instance.entries.Count : 0 },
                { "views", instance != null ? instance.cards.Count : 0 },
                { "rendering", instance != null ? instance.RenderingCount() : 0 },
                { "pooledRts", PreviewRig.PooledRtCount },
                { "scrollY", instance != null ? instance.ScrollY : 0f },
                { "scrollMax", instance != null ? instance.ScrollMax : 0f },
                { "timeline", instance != null && instance.timeline != null }
            };
        }

        private int RenderingCount()
        {
            int n = 0;
            foreach (var c in cards) if (c != null && c.IsRendering) n++;
            return n;
        }

        public float ScrollY => gridContent != null ? gridContent.anchoredPosition.y : 0f;

        /// <summary>
        /// Scrollable distance: content height minus viewport height, floored at 0 so a short grid
        /// cannot scroll.
        /// </summary>
        public float ScrollMax => gridContent == null || panelRect == null
            ? 0f : Mathf.Max(0f, gridContent.rect.height - panelRect.rect.height);

        /// <summary>
        /// Clamps the target into the scroll range. Example: y = 5000 with ScrollMax 1200 scrolls
        /// to 1200. Returns false when no screen or grid exists.
        /// </summary>
        public static bool ScrollTo(float y)
        {
            if (instance == null || instance.gridContent == null) return false;
            var pos = instance.gridContent.anchoredPosition;
            pos.y = Mathf.Clamp(y, 0f, instance.ScrollMax);
            instance.gridContent.anchoredPosition = pos;
            return true;
        }

        /// <summary>
        /// Expands unit counts into one id per copy, so {a:2} becomes [a, a]. Counts of zero or
        /// less and units of other factions are skipped. Sorting is by primary faction index, with
        /// unknown factions last through int.MaxValue, then by display cost, then by id so equal
        /// costs keep a fixed order.
        /// </summary>
        private static System.Collections.Generic.List<string> OwnedUnitInstances(RoguelikeSession session, string factionId)
        {
            var ids = new System.Collections.Generic.List<string>();
            if (session == null || session.UnitCounts == null) return ids;
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in session.UnitCounts)
            {
                if (kv.Value <= 0) continue;
                if (!string.IsNullOrEmpty(factionId) && FactionBonuses.FactionIdOfUnit(kv.Key) != factionId) continue;
                for (int i = 0; i < kv.Value; i++) ids.Add(kv.Key);
            }
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(ids, id =>
                    {
                        Landfall.TABS.Faction f = CardPools.PrimaryFactionForUnit(CardPools.GetUnit(id));
                        return f != null ? f.index : int.MaxValue;
                    }),
                    id => RoguelikeMode.Roguelike.Patches.FactionBonusEffects.DisplayCost(CardPools.GetUnit(id))),
                    id => id));
        }

        /// <summary>
        /// Adds an empty slot for a card. unitId is set only for deck units, which is what makes a
        /// cell sellable.
        /// </summary>
        private void BuildCardCell(CardChoice choice, string unitId = null)
        {
            var go = new GameObject("DeckCell", typeof(RectTransform));
            go.transform.SetParent(gridContent, false);
            entries.Add(new CellEntry { Cell = go.GetComponent<RectTransform>(), Choice = choice, UnitId = unitId });
        }

        /// <summary>
        /// Sets up a 3D card eagerly. On failure it destroys the object and returns null so the
        /// caller uses a text cell. The click button targets the card's hit area and has no colour
        /// transition, so clicking does not tint the card.
        /// </summary>
        private Card3D BuildDeckCard(Transform parent, CardChoice choice, GameObject shadowLayer, UnityAction onClick)
        {
            var go = new GameObject("RoguelikeCard", typeof(RectTransform), typeof(RawImage), typeof(Card3D));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;

            var card = go.GetComponent<Card3D>();
            if (!card.SetupCard(choice, shadowLayer.GetComponent<RectTransform>(), DeckRtHeight, lazy: false))
            {
                Destroy(go);
                return null;
            }

            if (onClick != null)
            {
                var button = go.AddComponent<Button>();
                button.targetGraphic = card.HitArea.GetComponent<Image>();
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(onClick);
            }

            cards.Add(card);
            return card;
        }

        /// <summary>
        /// Item counterpart of BuildDeckCard. It has no click handler, and the view is recorded in
        /// cards only after setup succeeds.
        /// </summary>
        private ItemView3D BuildItemCell(Transform parent, ItemChoice choice, GameObject shadowLayer)
        {
            var go = new GameObject("RoguelikeItem", typeof(RectTransform), typeof(RawImage), typeof(ItemView3D));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;

            var item = go.GetComponent<ItemView3D>();
            if (!item.SetupItem(choice, shadowLayer.GetComponent<RectTransform>(), DeckRtHeight))
            {
                Destroy(go);
                return null;
            }
            cards.Add(item);
            return item;
        }

        /// <summary>
        /// Localizes the label only when the choice says it holds a key. A bottom label takes
        /// priority over the description as the second line.
        /// </summary>
        private void BuildTextCell(Transform parent, CardChoice choice)
        {

            string label = choice.Localized ? SafeLocalize(choice.Label) : choice.Label;
            string second = !string.IsNullOrEmpty(choice.BottomLabel) ? choice.BottomLabel : choice.Description;
            BuildTextCell(parent, label, second);
        }

        private void BuildTextCell(Transform parent, string label, string second)
        {
            // Dividing by the holder scale makes the text box fill the fallback cell after the
            // holder shrinks it to 55%.
            Vector2 size = CellSize(null) / DeckCardScale;
            if (!string.IsNullOrEmpty(second)) label = label + "\n" + second;
            var text = UiFactory.CreateText(parent, "Label", label, 22f, Vector2.zero, size, TextAlignmentOptions.Center);
            text.enableWordWrapping = true;
        }

        /// <summary>
        /// One faction column row. Sel is its 0..1 selection animation progress, driven by
        /// TickEntries.
        /// </summary>
        private class FactionEntry
        {
            public string FactionId;
            public Image Quad;
            public TextMeshProUGUI Label;
            public Color FillColor;
            public Color SelectedTextColor;
            public float Sel;
        }

        /// <summary>
        /// One grid slot. Cell is the lasting layout rectangle, Holder and its view exist only
        /// while near the viewport, Offset is the visual shift left from a sale, and Sold blocks
        /// rebuilding and a second sale.
        /// </summary>
        private class CellEntry
        {
            public RectTransform Cell;
            public CardChoice Choice;
            public ItemChoice Item;
            public GameObject Holder;
            public Card3D Card;
            public ICardView View;
            public CanvasGroup Group;
            public float FadeT;
            public string UnitId;
            public Vector2 Offset;
            public bool Sold;
        }
    }
}
