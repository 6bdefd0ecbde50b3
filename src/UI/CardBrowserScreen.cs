/*
 * Shows a full-screen overlay in one of two modes: a run view of the current session's units,
 * bonuses, items and route timeline, where clicking a unit sells it, and a collection view of
 * every unit, item, bonus, modifier and level with owned entries first. SelectTab drives
 * everything: it decides which panels are visible, rebuilds the faction column when it was built
 * for another tab, restores that tab's last faction choice, and then SelectFaction or RebuildGrid
 * refills the shared CardGrid. A sale starts at the grid's click callback and goes into Sell,
 * which floats a reward label on a separate effects layer and removes the cell once the label's
 * time is up. After that removal, the faction column is rebuilt if the sold unit's faction has
 * left the deck. Per-tab choices live in cardsSelection and levelsSelection, so switching tabs
 * returns to the faction last picked there.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace RoguelikeMode.Roguelike.UI
{
    public class CardBrowserScreen : SingletonOverlay<CardBrowserScreen>
    {
        /// <summary>
        /// SelectTab maps any id other than these four to TabCards, and it also maps the tab that
        /// does not belong to the current mode to TabCards.
        /// </summary>
        public const string TabCards = "cards";
        public const string TabItems = "items";
        public const string TabRoute = "route";
        public const string TabLevels = "levels";
        /// <summary>
        /// Column id for levels whose dominant faction is null; LevelOwnerId returns the same id
        /// for such levels, so filtering by it finds them.
        /// </summary>
        private const string OtherLevelsTab = "@other";
        private string tab = TabCards;
        /// <summary>
        /// Holds what SetHidden returned on open, so OnDestroyOverlay shows the card screen again
        /// only when this overlay hid it.
        /// </summary>
        private bool hidCardScreen;
        private FactionColumn factionColumn;
        private CardGrid grid;
        private string selectedFactionId;
        /// <summary>
        /// Stays null in collection mode, which is why every use is guarded by a (bool) check.
        /// </summary>
        private TimelinePanel route;
        private TabbedChrome chrome;
        /// <summary>
        /// Catalog entries shown only in the collection column; BuildCollectionCells tests for
        /// these ids before treating the selection as a faction.
        /// </summary>
        private const string BonusesTab = "@bonuses";
        private const string ModifiersTab = "@modifiers";
        private bool collectionMode;
        /// <summary>
        /// The label rises 90 units over 0.9 seconds at text size 56; the same duration delays the
        /// cell's removal, so the label and the removal finish together.
        /// </summary>
        private const float SellLabelRise = 90f;
        private const float SellLabelSec = 0.9f;
        private const float SellLabelSize = 56f;
        private RectTransform fxLayer;
        /// <summary>
        /// Set when a sale removes the last deck entry of a faction, cleared when the cards column
        /// is rebuilt, and acted on once the sold cell has left.
        /// </summary>
        private bool columnStale;
        /// <summary>
        /// The tab the current column was built for; setting it to null forces the next rebuild.
        /// </summary>
        private string factionColumnTab;
        /// <summary>
        /// The last faction picked on each tab, restored when that tab is shown again.
        /// </summary>
        private string cardsSelection;
        private string levelsSelection;

        public static CardBrowserScreen Open()
        {
            return Open(false);
        }

        public static CardBrowserScreen OpenCollection()
        {
            return Open(true);
        }

        /// <summary>
        /// The collection flag must be set before Build, because Build, BuildTabs and SelectTab all
        /// branch on it.
        /// </summary>
        private static CardBrowserScreen Open(bool collection)
        {
            return OpenOverlay(collection ? "CollectionOverlay" : "DeckViewerOverlay", delegate (CardBrowserScreen s)
            {
                s.collectionMode = collection;
                s.hidCardScreen = CardScreenBase.SetHidden(true);
                s.Build();
            });
        }

        private bool Sell(CardGrid.Cell e)
        {
            // Sales are refused in collection mode, for cells with no unit (bonus cards), for
            // cells already leaving (a repeated click on the same cell) and for cells no longer in
            // the grid.
            if (collectionMode || e == null || e.UnitId == null || e.Leaving || grid == null || !grid.Cells.Contains(e))
            {
                return false;
            }

            // The reward is computed before the sale and is shown only if SellUnit succeeds.
            int reward = RunEconomy.SellValue(RoguelikeState.Current, e.UnitId);
            if (!RunEconomy.SellUnit(e.UnitId))
            {
                return false;
            }

            // The faction is read now so that, after the sale, the code can check whether any deck
            // entry of that faction remains.
            string soldFaction = FactionLookup.FactionIdOfUnit(e.UnitId);
            SpawnSellLabel(e.Rect, reward);
            // The cell stays while the label rises and is removed after SellLabelSec; that removal
            // fires OnSoldCellRemoved.
            grid.RemoveCellAfter(e, SellLabelSec);
            // Once selling is no longer allowed, the remaining unit cells are rebuilt as
            // non-sellable.
            if (!RunEconomy.CanSell(RoguelikeState.Current))
            {
                DropSellOffers();
            }

            // The column is not rebuilt here; it is only marked stale and is rebuilt after the
            // sold cell's removal callback.
            if (tab == TabCards && soldFaction != null && !FactionsInDeck().Any((Faction f) => FactionLookup.IdOf(f) == soldFaction))
            {
                factionColumnTab = null;
                columnStale = true;
            }

            return true;
        }

        /// <summary>
        /// Runs from the grid's CellRemoved callback and rebuilds only when a sale marked the
        /// column stale and the cards tab is still showing.
        /// </summary>
        private void OnSoldCellRemoved(CardGrid.Cell cell)
        {
            if (columnStale && tab == TabCards)
            {
                RefreshFactionColumn();
            }
        }

        /// <summary>
        /// If the remembered faction has left the column, the selection becomes null, which means
        /// all factions in run mode. Example: faction X is selected and its last unit is sold, so X
        /// is dropped, switched is true and the grid is rebuilt to show the whole deck. When the
        /// selection is unchanged, the grid is left alone.
        /// </summary>
        private void RefreshFactionColumn()
        {
            PopulateFactionColumn(TabCards);
            if (!factionColumn.Has(cardsSelection))
            {
                cardsSelection = null;
            }

            bool switched = selectedFactionId != cardsSelection;
            selectedFactionId = cardsSelection;
            factionColumn.gameObject.SetActive(factionColumn.Count > 0);
            factionColumn.Select(selectedFactionId, notify: false);
            factionColumn.Layout();
            if (switched)
            {
                RebuildGrid();
            }
        }

        private void DropSellOffers()
        {
            // Iterates over a copy of Cells; cells that are leaving are skipped because they are
            // about to be removed.
            foreach (CardGrid.Cell cell in grid.Cells.ToList())
            {
                if (cell.UnitId != null && !cell.Leaving)
                {
                    cell.Choice = CardChoices.BuildDeckUnitChoice(cell.UnitId, CardPools.GetUnit(cell.UnitId), sellable: false);
                    grid.RebuildCell(cell);
                }
            }
        }

        /// <summary>
        /// The effects layer is created on first use, stretched over the overlay and moved to last
        /// sibling on every sale, so labels draw above panels built after it.
        /// </summary>
        private void SpawnSellLabel(RectTransform cell, int reward)
        {
            if (fxLayer == null)
            {
                fxLayer = new GameObject("SellFxLayer", typeof(RectTransform)).GetComponent<RectTransform>();
                fxLayer.SetParent(transform, false);
                UiFactory.Stretch(fxLayer);
            }

            fxLayer.SetAsLastSibling();
            RectTransform label = BuildSellLabel(fxLayer, reward);
            if (cell != null)
            {
                // The cell's centre is taken to world space and then into the layer's local space,
                // and the result becomes the label's offset from the layer centre; with no cell,
                // the label stays at the centre.
                Vector3 worldCenter = cell.TransformPoint(cell.rect.center);
                label.anchoredPosition = fxLayer.InverseTransformPoint(worldCenter);
            }

            StartCoroutine(SellLabelRoutine(label));
        }

        /// <summary>
        /// Progress uses unscaled time, so the label animates even when Time.timeScale is zero. The
        /// rise is eased and alpha is 1 - p², so the fade starts slowly (p = 0.5 gives alpha 0.75)
        /// and reaches 0 at p = 1. The loop also stops if the label is destroyed first.
        /// </summary>
        private static IEnumerator SellLabelRoutine(RectTransform label)
        {
            float t = 0f;
            Vector2 start = label.anchoredPosition;
            var group = label.GetComponent<CanvasGroup>();
            while (t < 1f && label != null)
            {
                t += Time.unscaledDeltaTime / SellLabelSec;
                float p = Mathf.Clamp01(t);
                label.anchoredPosition = start + Vector2.up * (SellLabelRise * Ease.Out(p));
                group.alpha = 1f - p * p;
                yield return null;
            }

            if (label != null)
            {
                Destroy(label.gameObject);
            }
        }

        /// <summary>
        /// The root is anchored and pivoted at its centre, and its CanvasGroup does not block
        /// raycasts, so clicks reach the cells beneath.
        /// </summary>
        private static RectTransform BuildSellLabel(RectTransform parent, int reward)
        {
            GameObject root = new GameObject("SellReward", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(parent, false);
            RectTransform rootTransform = root.GetComponent<RectTransform>();
            rootTransform.pivot = new Vector2(0.5f, 0.5f);
            RectTransform rootTransform2 = rootTransform;
            Vector2 vector = (rootTransform.anchorMin = new Vector2(0.5f, 0.5f));
            rootTransform2.anchorMax = vector;
            rootTransform.anchoredPosition = Vector2.zero;
            root.GetComponent<CanvasGroup>().blocksRaycasts = false;
            float gap = 10f;
            float iconSize = SellLabelSize * 0.9f;
            float labelW = 160f;
            // Width is 160 + 10 + 50.4 = 220.4 and height is 56 + 10 = 66.
            rootTransform.sizeDelta = new Vector2(labelW + gap + iconSize, SellLabelSize + 10f);
            UiFactory.CreateCoinAmount(rootTransform, "+" + reward, SellLabelSize, iconSize, gap, CoinHud.GainColor, true);
            return rootTransform;
        }

        /// <summary>
        /// The chrome, grid and route panel must all exist before SelectTab(TabCards) runs, because
        /// SelectTab shows, hides and fills them.
        /// </summary>
        private void Build()
        {
            chrome = TabbedChrome.Create(transform, BuildTabs(), SelectTab, () => this.CloseScreen());
            if (collectionMode)
            {
                // In collection mode, each tab title gets its completion percentage appended.
                chrome.TitleFor = CollectionTitle;
            }

            BuildGridPanel();
            if (!collectionMode)
            {
                route = TimelinePanel.Create(
                    transform,
                    TabbedChrome.ContentOffsetMin,
                    TabbedChrome.ContentOffsetMax,
                    RunTimeline.Look.Polygon);
                route.name = "RoutePanel";
            }

            SelectTab(TabCards);
            OnBack = () => this.CloseScreen();
        }

        private List<TabBar.Tab> BuildTabs()
        {
            List<TabBar.Tab> tabs = new List<TabBar.Tab>
            {
                new TabBar.Tab
                {
                    Id = TabCards,
                    IconLoader = DeckTabIcons.Cards(),
                    Label = "CARDS"
                },
                new TabBar.Tab
                {
                    Id = TabItems,
                    IconLoader = DeckTabIcons.Items(),
                    Label = "ITEMS"
                }
            };
            // The third tab depends on the mode, ROUTE in a run and LEVELS in the collection, and
            // both use the route icon.
            if (!collectionMode)
            {
                tabs.Add(new TabBar.Tab
                {
                    Id = TabRoute,
                    IconLoader = DeckTabIcons.Route(),
                    Label = "ROUTE"
                });
            }
            else
            {
                tabs.Add(new TabBar.Tab
                {
                    Id = TabLevels,
                    IconLoader = DeckTabIcons.Route(),
                    Label = "LEVELS"
                });
            }

            return tabs;
        }

        private string CollectionTitle(string id)
        {
            // An empty label is used while the chrome or its tab bar is missing; for example,
            // "ITEMS" at 40 percent gives "ITEMS - 40%".
            string label = chrome != null && chrome.Tabs != null ? chrome.Tabs.LabelOf(id) : "";
            return label + " - " + SectionProgress(id).Percent + "%";
        }

        /// <summary>
        /// Any id other than items or levels, including route, counts toward card progress.
        /// </summary>
        internal static CollectionStore.Progress SectionProgress(string id)
        {
            switch (id)
            {
                case TabItems:
                    return CollectionStore.ItemsProgress();
                case TabLevels:
                    return CollectionStore.LevelsProgress();
                default:
                    return CollectionStore.CardsProgress();
            }
        }

        private void SelectTab(string id)
        {
            // The id is normalised first: unknown ids become cards, route is allowed only in a run
            // and levels only in the collection.
            if (id != TabCards && id != TabItems && id != TabRoute && id != TabLevels)
            {
                id = TabCards;
            }

            if (id == TabRoute && collectionMode)
            {
                id = TabCards;
            }

            if (id == TabLevels && !collectionMode)
            {
                id = TabCards;
            }

            bool levelsTab = id == TabLevels;
            tab = id;
            if (chrome != null)
            {
                chrome.ShowTab(id);
            }

            if ((bool)route)
            {
                // The route panel is cleared on every switch and stays active only on the route
                // tab.
                route.Clear();
                route.gameObject.SetActive(id == TabRoute);
            }

            // Only the cards and levels tabs use the faction column; on the items tab it is hidden
            // but kept.
            bool columnTab = id == TabCards || levelsTab;
            if ((bool)grid)
            {
                grid.Panel.gameObject.SetActive(id != TabRoute);
                grid.Panel.offsetMin = TabbedChrome.ContentOffsetMin;
                grid.Panel.offsetMax = TabbedChrome.ContentOffsetMax;
            }

            // The column is rebuilt only when it was last built for another tab, so switching back
            // and forth between cards and items keeps it.
            if (columnTab && factionColumnTab != id)
            {
                PopulateFactionColumn(id);
            }

            if ((bool)factionColumn)
            {
                factionColumn.gameObject.SetActive(columnTab && factionColumn.Count > 0);
            }

            if (columnTab && (bool)factionColumn)
            {
                // If the remembered choice is not in the column, the collection falls back to the
                // first entry, because deselecting is not allowed there. A run falls back to null,
                // which shows all factions.
                selectedFactionId = (levelsTab ? levelsSelection : cardsSelection);
                if (!factionColumn.Has(selectedFactionId))
                {
                    selectedFactionId = (collectionMode ? factionColumn.FirstId : null);
                }

                factionColumn.Select(selectedFactionId, notify: false);
                factionColumn.Layout();
            }

            // The route tab empties the grid; the column tabs go through SelectFaction, which
            // records the choice and rebuilds; the items tab only rebuilds.
            if (id == TabRoute)
            {
                if ((bool)route && !route.Show(RoguelikeState.Current, preview: false))
                {
                    Log.Warn("Route tab: there is no run to show a timeline for.");
                }

                if ((bool)grid)
                {
                    grid.Clear();
                }
            }
            else if (columnTab)
            {
                SelectFaction(selectedFactionId);
            }
            else
            {
                RebuildGrid();
            }
        }

        protected override void OnDestroyOverlay()
        {
            base.OnDestroyOverlay();
            if (hidCardScreen)
            {
                CardScreenBase.SetHidden(false);
            }

            // The card screen is restored only if this overlay hid it on open.
            OverlayScreen.TrimRtPoolNextFrame();
        }

        /// <summary>
        /// Destroys and recreates the column for the given tab, and clears columnStale only when
        /// rebuilding for cards. Entries depend on the tab and mode. On the levels tab they are the
        /// factions that dominate a ranked level, plus OTHER if any level has no dominant faction.
        /// In the collection they are all playable factions plus the bonuses and modifiers
        /// catalogs. In a run they are the factions present in the deck.
        /// </summary>
        private void PopulateFactionColumn(string forTab)
        {
            factionColumnTab = forTab;
            if (forTab == TabCards)
            {
                columnStale = false;
            }

            if ((bool)factionColumn)
            {
                factionColumn.OnLayout = null;
                Destroy(factionColumn.gameObject);
                factionColumn = null;
            }

            List<FactionColumn.Entry> entries = new List<FactionColumn.Entry>();
            if (forTab == TabLevels)
            {
                List<LevelPool.LevelDifficultyEntry> ranked = LevelPool.RankedLevels();
                foreach (Faction faction in LevelFactions(ranked))
                {
                    entries.Add(FactionColumn.Entry.ForFaction(faction));
                }

                if (ranked.Any((LevelPool.LevelDifficultyEntry e) => FactionLookup.DominantFaction(e.Level) == null))
                {
                    entries.Add(
                        FactionColumn.Entry.Catalog(OtherLevelsTab, (System.Action<Sprite> callback) => callback(GlyphBackdrop.QuestionSprite), "OTHER"));
                }
            }
            else if (collectionMode)
            {
                entries.AddRange(FactionColumn.Entry.AllPlayable());
                entries.Add(FactionColumn.Entry.Catalog(BonusesTab, ConfigIcons.StartingBonuses(), "BONUSES"));
                entries.Add(FactionColumn.Entry.Catalog(ModifiersTab, ConfigIcons.UnitBonuses(), "MODIFIERS"));
            }
            else
            {
                foreach (Faction faction in FactionsInDeck())
                {
                    entries.Add(FactionColumn.Entry.ForFaction(faction));
                }
            }

            factionColumn = FactionColumn.Create(transform, TabbedChrome.ContentLeft, 120f, 40f, entries, SelectFaction);
            // Deselecting is allowed only in a run, where a null selection means all factions.
            factionColumn.AllowDeselect = !collectionMode;
            factionColumn.BindGrid(grid);
            factionColumn.Layout();
        }

        /// <summary>
        /// Takes each level's dominant faction, drops nulls and duplicates, and sorts the rest by
        /// faction index.
        /// </summary>
        private static List<Faction> LevelFactions(List<LevelPool.LevelDifficultyEntry> ranked)
        {
            return ranked.Select((LevelPool.LevelDifficultyEntry e) => FactionLookup.DominantFaction(e.Level))
                .Where((Faction f) => f != null)
                .Distinct()
                .OrderBy((Faction f) => f.index)
                .ToList();
        }

        private static string LevelOwnerId(TABSCampaignLevelAsset level)
        {
            Faction faction = FactionLookup.DominantFaction(level);
            if (!(faction != null))
            {
                return OtherLevelsTab;
            }

            return FactionLookup.IdOf(faction);
        }

        /// <summary>
        /// Collects faction ids from units owned with a count above zero, from faction bonuses and
        /// from the units of unit bonuses. The HashSet removes duplicates, ids that Find cannot
        /// resolve are dropped, and the result is sorted by faction index.
        /// </summary>
        private static List<Faction> FactionsInDeck()
        {
            RoguelikeSession session = RoguelikeState.Current;
            HashSet<string> ids = new HashSet<string>();
            if (session != null && session.UnitCounts != null)
            {
                foreach (KeyValuePair<string, int> owned in session.UnitCounts)
                {
                    if (owned.Value <= 0)
                    {
                        continue;
                    }

                    string id = FactionLookup.FactionIdOfUnit(owned.Key);
                    if (id != null)
                    {
                        ids.Add(id);
                    }
                }
            }

            foreach (string factionId in FactionBonusRules.FactionIdsWithBonuses(session))
            {
                ids.Add(factionId);
            }

            foreach (string unitId in UnitBonusRules.UnitIds(session))
            {
                string id2 = FactionLookup.FactionIdOfUnit(unitId);
                if (id2 != null)
                {
                    ids.Add(id2);
                }
            }

            List<Faction> owners = new List<Faction>();
            foreach (string id3 in ids)
            {
                Faction faction = FactionLookup.Find(id3);
                if (faction != null)
                {
                    owners.Add(faction);
                }
            }

            return owners.OrderBy((Faction f) => f.index).ToList();
        }

        /// <summary>
        /// The choice is stored under the levels tab or the cards tab, so each tab restores its own
        /// choice.
        /// </summary>
        private void SelectFaction(string factionId)
        {
            selectedFactionId = factionId;
            if (tab == TabLevels)
            {
                levelsSelection = factionId;
            }
            else
            {
                cardsSelection = factionId;
            }

            RebuildGrid();
        }

        private void BuildGridPanel()
        {
            grid = CardGrid.Create(transform, "DeckPanel", TabbedChrome.PanelColor);
            grid.Panel.offsetMin = TabbedChrome.ContentOffsetMin;
            grid.Panel.offsetMax = TabbedChrome.ContentOffsetMax;
            grid.CellRemoved = OnSoldCellRemoved;
            // Returns null in collection mode, for cells without a unit or when selling is not
            // allowed; otherwise it returns an action that sells the cell. Sell checks its own
            // guards again at click time.
            grid.CardClick = delegate (CardGrid.Cell cell)
            {
                if (collectionMode || cell.UnitId == null || !RunEconomy.CanSell(RoguelikeState.Current))
                {
                    return null;
                }

                return delegate
                {
                    Sell(cell);
                };
            };
        }

        private void RebuildGrid()
        {
            grid.Clear();
            // Items are handled before the mode check, because BuildItemCells covers both modes.
            if (tab == TabItems)
            {
                BuildItemCells();
            }
            else if (collectionMode)
            {
                BuildCollectionCells();
            }
            else
            {
                BuildDeckCells();
            }

            grid.Relayout();
        }

        /// <summary>
        /// Adds unit copies from the selected faction first, then that faction's bonus picks, then
        /// unit bonuses whose unit belongs to the faction; a null faction includes all unit
        /// bonuses.
        /// </summary>
        private void BuildDeckCells()
        {
            RoguelikeSession session = RoguelikeState.Current;
            bool sellable = RunEconomy.CanSell(session);
            foreach (string unitId in OwnedUnitInstances(session, selectedFactionId))
            {
                grid.AddCard(CardChoices.BuildDeckUnitChoice(unitId, CardPools.GetUnit(unitId), sellable), unitId);
            }

            foreach (FactionBonusPick pick in FactionBonusRules.PicksFor(session, selectedFactionId))
            {
                grid.AddCard(CardChoices.BuildBonusChoice(pick));
            }

            if (!UnitBonusRules.AnyOwned(session))
            {
                return;
            }

            foreach (UnitBonusPick pick2 in session.UnitBonuses)
            {
                if (pick2 != null && (selectedFactionId == null || FactionLookup.FactionIdOfUnit(pick2.UnitId) == selectedFactionId))
                {
                    grid.AddCard(CardChoices.BuildUnitBonusChoice(pick2));
                }
            }
        }

        private void BuildItemCells()
        {
            if (collectionMode)
            {
                // Ordering descending on a bool puts owned items first, and the stable sort keeps
                // catalog order within each group.
                foreach (ItemDef def in ItemCatalog.All.OrderByDescending((ItemDef d) => CollectionStore.HasItem(d.Id)))
                {
                    grid.AddItem(CardChoices.BuildCollectionItemChoice(def));
                }

                return;
            }

            RoguelikeSession session = RoguelikeState.Current;
            if (session == null || session.Items == null)
            {
                return;
            }

            // Run items keep session order; a repeated id gets one cell per occurrence, and ids
            // unknown to the catalog are skipped.
            foreach (string itemId in session.Items)
            {
                ItemDef def2 = ItemCatalog.ById(itemId);
                if (def2 != null)
                {
                    grid.AddItem(CardChoices.BuildItemChoice(def2, false));
                }
            }
        }

        /// <summary>
        /// The bonuses and modifiers ids are checked first, then the levels tab, then the selection
        /// as a faction roster. An id that Find cannot resolve leaves the grid empty. Each list
        /// puts owned entries first.
        /// </summary>
        private void BuildCollectionCells()
        {
            if (selectedFactionId == BonusesTab)
            {
                foreach (FactionBonusDef def in FactionBonusCatalog.All.OrderByDescending((FactionBonusDef d) => CollectionStore.HasBonus(d.Id)))
                {
                    grid.AddCard(CardChoices.BuildCollectionBonusChoice(def));
                }

                return;
            }

            if (selectedFactionId == ModifiersTab)
            {
                foreach (EnemyModifierDef def2 in EnemyModifiers.All.OrderByDescending((EnemyModifierDef d) => CollectionStore.HasModifier(d.Id)))
                {
                    grid.AddCard(CardChoices.BuildCollectionModifierChoice(def2));
                }

                return;
            }

            if (tab == TabLevels)
            {
                // Levels are matched through LevelOwnerId, so the OTHER entry collects the levels
                // that have no dominant faction.
                foreach (LevelPool.LevelDifficultyEntry entry in from x in LevelPool.RankedLevels()
                                                                 where LevelOwnerId(x.Level) == selectedFactionId
                                                                 orderby CollectionStore.HasLevel(CardPools.IdToString(x.Level.Entity.GUID)) descending
                                                                 select x)
                {
                    grid.AddCard(CardChoices.BuildCollectionLevelChoice(entry.Level));
                }

                return;
            }

            Faction owner = FactionLookup.Find(selectedFactionId);
            if (owner == null)
            {
                return;
            }

            foreach (string unitId in FactionLookup.RosterUnitIds(owner).OrderByDescending(CollectionStore.HasUnit))
            {
                grid.AddCard(CardChoices.BuildCollectionUnitChoice(unitId, CardPools.GetUnit(unitId)));
            }
        }

        /// <summary>
        /// Returns one entry per owned copy; for example, counts {"a": 2} give "a", "a". A null or
        /// empty faction id takes all factions. Sort keys are computed once per id: faction index
        /// (int.MaxValue when there is no primary faction, so those units come last), then display
        /// cost, then the id.
        /// </summary>
        private static List<string> OwnedUnitInstances(RoguelikeSession session, string factionId)
        {
            List<string> result = new List<string>();
            if (session == null || session.UnitCounts == null)
            {
                return result;
            }

            Dictionary<string, KeyValuePair<int, int>> keys = new Dictionary<string, KeyValuePair<int, int>>();
            foreach (KeyValuePair<string, int> owned in session.UnitCounts)
            {
                if (owned.Value <= 0 || (!string.IsNullOrEmpty(factionId) && FactionLookup.FactionIdOfUnit(owned.Key) != factionId))
                {
                    continue;
                }

                for (int i = 0; i < owned.Value; i++)
                {
                    result.Add(owned.Key);
                }

                if (!keys.ContainsKey(owned.Key))
                {
                    UnitBlueprint unitBlueprint = CardPools.GetUnit(owned.Key);
                    Faction faction = FactionLookup.PrimaryFactionForUnit(unitBlueprint);
                    keys[owned.Key] = new KeyValuePair<int, int>(faction != null ? faction.index : int.MaxValue, CostRules.DisplayCost(unitBlueprint));
                }
            }

            return result.OrderBy((string id) => keys[id].Key).ThenBy((string id) => keys[id].Value).ThenBy((string id) => id)
                .ToList();
        }
    }
}
