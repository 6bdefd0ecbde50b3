using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // The shop as a CardScreenBase overlay: six smaller (0.6x) cards in a 3x2 grid. Unsold cards swipe in on open; the cards never
    // hover, but their silhouette still follows the cursor. Buying flies the card into the deck and clicking REFRESH swipes the unsold
    // cards off with fresh ones rolled in; the CONTINUE button swipes everything off and dismisses the shop.
    public class ShopScreen : CardScreenBase
    {
        private const float ShopScale = 0.6f;
        private const int ShopRtHeight = 512;
        private const int Columns = 3;
        private const int Rows = 2;
        private const float ColumnSpacing = 300f;
        private const float RowGap = 24f;
        private const float BandY = 15f;        // grid center
        private const float ShopFooterY = -445f;
        private const float CellBottomPad = 40f;
        private static float CardH { get { return Card3D.VisibleUiHeight * ShopScale; } }
        private static float CellH { get { return CardH + CellBottomPad; } }
        private static float BandHeight { get { return 2f * CellH + RowGap + CellBottomPad; } }
        private static float BandWidth { get { return 900f + CellBottomPad; } }
        private static float HolderY { get { return CellH * 0.5f - CardH * 0.5f; } }
        private const string SoldOutLabel = "SOLD OUT";
        private const float SoldOutFontSize = 40f;
        private const float UnaffordableAlpha = 0.35f;
        private const float RefuseShakePx = 6f;
        private const float RefuseShakeSec = 0.25f;

        // cell center (column left/center/right, top/bottom row) in band-local coords, the band centered on the screen
        private static Vector2 CellCenter(int index)
        {
            int row = index / Columns;
            float x = (index % Columns - 1) * ColumnSpacing;                          // -300 / 0 / +300
            float y = BandY + (0.5f - row) * (CellH + RowGap);     // top row above the band center, bottom row below
            return new Vector2(x, y);
        }

        private class ShopSlot
        {
            public int Index;
            public ShopOffer Offer;
            public RectTransform Cell;
            public RectTransform Holder;  // the 0.6x holder (null once bought or soldout)
            public ICardView View;        // live 3D card view
            public GameObject ViewHost;   // the view's game object (freeze target)
            public GameObject SoldOut;    // the in-cell sold-out label
            public bool Flying;
        }

        private readonly List<ShopSlot> slots = new List<ShopSlot>();
        private Func<int, ShopBuyResult> onBuy;
        private Action onContinue;
        private RefreshDescriptor refresh;
        private Button refreshButton;
        private Button continueButton;
        private int flying;     // buy animations in flight
        private int money;

        private static ShopScreen Instance { get { return Current as ShopScreen; } }

        public static ShopScreen Open(string title, ShopOffer[] offers,
            Func<int, ShopBuyResult> buyFn, RefreshDescriptor refreshDescriptor, Action continueFn,
            Action onBack)
        {
            ShopScreen screen = OpenOverlay<ShopScreen>("ShopOverlay");
            if (screen == null) return null;
            screen.onBuy = buyFn;
            screen.onContinue = continueFn;
            screen.refresh = refreshDescriptor;
            screen.Build(title, offers, onBack);
            return screen;
        }

        // true while the shop overlay is open — for input guards.
        public static bool IsOpen { get { return Instance != null; } }

        private void Build(string title, ShopOffer[] offers, Action onBack)
        {
            money = RoguelikeFlow.Session != null ? RoguelikeFlow.Session.Money : 0;
            BuildChrome(title, BandY, BandHeight, ShopFooterY, strip: true, BandWidth);

            for (int i = 0; i < offers.Length && i < Columns * Rows; i++) BuildCell(i, offers[i]);

            if (refresh != null)
            {
                refreshButton = UiFactory.CloneMenuButtonWithCoin(transform, "RefreshButton",
                    RefreshLabel(refresh.Cost, refresh.Free), () => Refresh(), new Vector2(0f, ShopFooterY));
                UiFactory.SetCoinVisible(refreshButton, refresh.Free <= 0);
                if (refreshButton != null && !refresh.Enabled) UiFactory.SetMenuButtonDimmed(refreshButton, true);
            }
            continueButton = UiFactory.CloneMenuButton(transform, "ContinueButton", "CONTINUE",
                () => Continue(), new Vector2(0f, ShopFooterY));
            if (continueButton != null) UiFactory.FitButtonToLabel(continueButton, minWidth: 56f, extraWidth: 96f);
            LayoutFooterPair(refreshButton, continueButton, ShopFooterY);   // centered pair under the centered grid

            OnBack = onBack ?? (Action)Close;
            RefreshAffordability();
            StartCoroutine(BuildAndSwipeInRoutine(slots));
        }

        private void BuildCell(int index, ShopOffer offer)
        {
            GameObject cellGo = new GameObject("ShopCell_" + index, typeof(RectTransform));
            cellGo.transform.SetParent(transform, false);
            RectTransform cell = cellGo.GetComponent<RectTransform>();
            cell.pivot = cell.anchorMin = cell.anchorMax = new Vector2(0.5f, 0.5f);
            cell.sizeDelta = Vector2.zero;
            cell.anchoredPosition = CellCenter(index);

            ShopSlot slot = new ShopSlot { Index = index, Offer = offer, Cell = cell };

            // "SOLD OUT" label: child of the cell root so its center is the card's center; hidden until the slot sells.
            GameObject soldOutGo = new GameObject("SoldOut", typeof(RectTransform));
            soldOutGo.transform.SetParent(cell, false);
            RectTransform soldOut = soldOutGo.GetComponent<RectTransform>();
            soldOut.pivot = soldOut.anchorMin = soldOut.anchorMax = new Vector2(0.5f, 0.5f);
            soldOut.anchoredPosition = new Vector2(0f, HolderY);
            soldOut.sizeDelta = new Vector2(300f, CardH);
            Graphic label = UiFactory.CreateText(soldOut, "Label", SoldOutLabel, SoldOutFontSize,
                Vector2.zero, soldOut.sizeDelta, TextAlignmentOptions.Center);
            label.raycastTarget = false;
            soldOutGo.SetActive(false);
            slot.SoldOut = soldOutGo;

            if (offer.Sold) MarkSold(slot);
            slots.Add(slot);
        }

        // builds the live card view for an unsold slot; the price shows on the center label, dimmed when unaffordable.
        private void BuildSlotView(ShopSlot slot)
        {
            if (slot.Offer == null || slot.Offer.Sold) return;
            GameObject holderGo = new GameObject("ScaleHolder", typeof(RectTransform));
            holderGo.transform.SetParent(slot.Cell, false);
            RectTransform holder = holderGo.GetComponent<RectTransform>();
            holder.pivot = holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            holder.sizeDelta = Vector2.zero;
            holder.anchoredPosition = new Vector2(0f, HolderY);
            holder.localScale = Vector3.one * ShopScale;
            GameObject shadowGo = new GameObject("ShadowLayer", typeof(RectTransform));
            shadowGo.transform.SetParent(holder, false);
            RectTransform shadowLayer = shadowGo.GetComponent<RectTransform>();
            UiFactory.Stretch(shadowLayer);

            int captured = slot.Index;
            ICardView view = null;
            if (slot.Offer.Kind == ShopOfferKind.Item && slot.Offer.Item != null)
                view = Build3DItem(slot.Offer.Item, holder, shadowLayer, ShopRtHeight, () => Buy(captured));
            else if (slot.Offer.Card != null)
                view = Build3DCard(slot.Offer.Card, holder, shadowLayer, ShopRtHeight, () => Buy(captured), tintable: true);
            if (view == null)
            {
                Log.Warn("Shop: no 3D view for slot " + slot.Index + " (" + slot.Offer.OfferId + ").");
                Destroy(holderGo);
                return;
            }
            GameObject viewGo = ((MonoBehaviour)view).gameObject;
            viewGo.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
            slot.Holder = holder;
            slot.View = view;
            slot.ViewHost = viewGo;
            view.SetCenterLabel(slot.Offer.Price.ToString(), CoinHud.CoinSprite, PriceColor(slot.Offer));
            ICardView capturedView = view;   // shop cards never hover themselves, but the silhouette under the cursor still tracks
            view.HoverChanged += on => capturedView.SetSilhouette(on);
        }

        private static Color PriceColor(ShopOffer offer)
        {
            Color self = CoinHud.IconColor;
            return new Color(self.r, self.g, self.b, offer != null && offer.Affordable ? 1f : UnaffordableAlpha);
        }

        private IEnumerator BuildAndSwipeInRoutine(List<ShopSlot> toBuild)
        {
            building = true;
            float started = Time.unscaledTime;
            int order = 0;
            foreach (ShopSlot slot in toBuild)
            {
                if (slot.Offer == null || slot.Offer.Sold) continue;
                BuildSlotView(slot);
                if (slot.Holder != null)
                {
                    Vector2 rest = new Vector2(0f, HolderY);
                    slot.Holder.anchoredPosition = rest + new Vector2(SwipeInDistance, 0f);   // park offscreen right
                    if (slot.View != null) slot.View.SyncShadow();                            // no shadow pop when the card swipes in
                    float delay = Mathf.Max(0f, order * 0.08f - (Time.unscaledTime - started));
                    StartCoroutine(SwipeInOne(slot.Holder, rest, delay));
                    order++;
                }
                yield return null;   // one card per frame: spreads card builds across frames
            }
            building = false;
        }

        // fly the card from the slot into the deck, then hand it to the run.
        private bool Buy(int index)
        {
            if (picked || building || index < 0 || index >= slots.Count) return false;
            ShopSlot slot = slots[index];
            if (slot.Flying || slot.Offer == null || slot.Offer.Sold || slot.Holder == null) return false;
            if (slot.Offer.Price > money)   // refuse: shake, no state change
            {
                StartCoroutine(ShakeRoutine(slot.Holder));
                return false;
            }
            ShopBuyResult result = onBuy != null ? onBuy(index) : null;
            if (result == null) return false;
            money = result.Money;
            if (coinLabel != null) coinLabel.SetMoney(money);
            slot.Offer.Sold = true;
            if (refreshButton != null)
            {
                UiFactory.RelabelCoinButton(refreshButton, RefreshLabel(result.RefreshCost, result.FreeRefreshes));
                UiFactory.SetCoinVisible(refreshButton, result.FreeRefreshes <= 0);
                UiFactory.SetMenuButtonDimmed(refreshButton, !result.RefreshEnabled);
                LayoutFooterPair(refreshButton, continueButton, ShopFooterY);
            }
            RefreshAffordability();
            // the pick bonus fires at the moment the card is bought, before its fly animation.
            CardChoice choice = slot.Offer.Card;
            if (choice != null && choice.OnPickStart != null) choice.OnPickStart(); else if (slot.Offer.Item != null && slot.Offer.Item.OnPickStart != null) slot.Offer.Item.OnPickStart();
            StartCoroutine(BuyRoutine(slot));
            return true;
        }

        private IEnumerator BuyRoutine(ShopSlot slot)
        {
            slot.Flying = true;
            flying++;
            FreezeView(slot.ViewHost, slot.View);
            yield return StartCoroutine(FlyToDeckRoutine(slot.Holder, slot.View));
            if (slot.Holder != null) Destroy(slot.Holder.gameObject);
            slot.Holder = null;
            slot.View = null;
            slot.ViewHost = null;
            MarkSold(slot);
            slot.Flying = false;
            flying--;
        }

        private static void MarkSold(ShopSlot slot)
        {
            if (slot.SoldOut != null) slot.SoldOut.SetActive(true);
        }

        // recompute Affordable per slot from the running total and recolor the price label; called on open, buy and refresh.
        private void RefreshAffordability()
        {
            foreach (ShopSlot slot in slots)
            {
                if (slot.Offer == null) continue;
                slot.Offer.Affordable = !slot.Offer.Sold && slot.Offer.Price <= money;
                if (slot.View != null) slot.View.SetCenterLabel(slot.Offer.Price.ToString(), CoinHud.CoinSprite, PriceColor(slot.Offer));
            }
        }

        // refuse-to-buy feedback: a brief horizontal wiggle (~0.25s) on the refused card.
        private IEnumerator ShakeRoutine(RectTransform rect)
        {
            if (rect == null) yield break;
            Vector2 origin = rect.anchoredPosition;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                t += Time.unscaledDeltaTime / RefuseShakeSec;
                float dx = Mathf.Sin(t * Mathf.PI * 6f) * RefuseShakePx * (1f - t);
                rect.anchoredPosition = origin + new Vector2(dx, 0f);
                yield return null;
            }
            if (rect != null) rect.anchoredPosition = origin;
        }

        // test helper: the buy path minus the mouse — true when the slot buys.
        public static bool SimulateBuy(int index)
        {
            ShopScreen screen = Instance;
            return screen != null && screen.Buy(index);
        }

        // click the REFRESH button: swipe the unsold cards off, roll fresh ones, and swipe them back in; bought cards stay put.
        // returns whether a refresh started.
        private bool Refresh()
        {
            if (picked || building || flying > 0 || refresh == null || refresh.OnRefresh == null) return false;
            RefreshResult result = refresh.OnRefresh();
            if (result == null || result.Offers == null) return false;
            money = result.Money;
            if (coinLabel != null) coinLabel.SetMoney(money);
            if (refreshButton != null)
            {
                UiFactory.RelabelCoinButton(refreshButton, RefreshLabel(result.NextCost, result.NextFree));
                UiFactory.SetCoinVisible(refreshButton, result.NextFree <= 0);
                UiFactory.SetMenuButtonDimmed(refreshButton, !result.NextEnabled);
                LayoutFooterPair(refreshButton, continueButton, ShopFooterY);
            }
            StartCoroutine(ReplaceRoutine(result.Offers));
            return true;
        }

        // test helper: the refresh path minus the mouse — true when the roll was paid for and started.
        public static bool SimulateRefresh()
        {
            ShopScreen screen = Instance;
            return screen != null && screen.Refresh();
        }

        // swipe everything visible off, then take over the new offers and swipe them back in.
        private IEnumerator ReplaceRoutine(ShopOffer[] offers)
        {
            picked = true;   // no buys (or slot clicks) during the swap
            yield return StartCoroutine(DiscardUnsoldRoutine());
            foreach (ShopSlot slot in slots)
            {
                if (slot.Holder != null) Destroy(slot.Holder.gameObject);
                slot.Holder = null;
                slot.View = null;
                slot.ViewHost = null;
                if (slot.Index < offers.Length && offers[slot.Index] != null)
                {
                    slot.Offer = offers[slot.Index];
                    if (slot.Offer.Sold) MarkSold(slot);
                }
            }
            RefreshAffordability();   // label colors follow the carried-over total
            picked = false;
            yield return StartCoroutine(BuildAndSwipeInRoutine(slots));
        }

        // swipe every unbought card off, staggered one per 0.08s. Returns once the last one has left.
        private IEnumerator DiscardUnsoldRoutine()
        {
            foreach (ShopSlot slot in slots) FreezeView(slot.ViewHost, slot.View);
            ClearBackdropHover();
            int running = 0;
            float endX = -OverlayHeight() - 300f;
            int order = 0;
            foreach (ShopSlot slot in slots)
            {
                if (slot.Holder == null) continue;
                running++;
                StartCoroutine(SwipeOutRoutine(slot.Holder, endX, order++ * 0.08f, () => running--));
            }
            while (running > 0) yield return null;
        }

        // click the CONTINUE button: discard whatever is unbought and return to the run. returns whether the discard started.
        private bool Continue()
        {
            if (picked || building || flying > 0) return false;
            picked = true;
            StartCoroutine(ContinueRoutine());
            return true;
        }

        // discard-and-exit, distinct from the screen's Back.
        private IEnumerator ContinueRoutine()
        {
            if (continueButton != null) continueButton.interactable = false;
            if (refreshButton != null) refreshButton.interactable = false;
            yield return StartCoroutine(DiscardUnsoldRoutine());
            if (onContinue != null) onContinue();
        }

        // the simulated continue behaves exactly like the CONTINUE button.
        protected override bool OnSimulateContinue() { return Continue(); }

        // the price label reads back its set text ("50"); null for soldout / flying slots, which carry no label.
        private static string CenterLabelOf(ICardView view)
        {
            if (view == null) return null;
            object text;
            Dictionary<string, object> state = view.DescribeState();
            return state != null && state.TryGetValue("centerLabel", out text) ? text as string : null;
        }

        // Live shop observation; the "open" key is always present.
        public static Dictionary<string, object> Describe()
        {
            ShopScreen screen = Instance;
            if (screen == null) return new Dictionary<string, object> { { "open", false } };
            List<object> offers = new List<object>();
            foreach (ShopSlot slot in screen.slots)
                offers.Add(new Dictionary<string, object>
                {
                    { "slot", slot.Index },
                    { "kind", slot.Offer != null ? slot.Offer.Kind.ToString().ToLowerInvariant() : null },
                    { "id", slot.Offer != null ? Shop.BareId(slot.Offer.OfferId) : null },
                    { "price", slot.Offer != null ? (object)slot.Offer.Price : null },
                    { "sold", slot.Offer != null && slot.Offer.Sold },
                    { "affordable", slot.Offer != null && slot.Offer.Affordable },
                    { "live", slot.View != null },
                    { "flying", slot.Flying },
                    { "costText", CenterLabelOf(slot.View) },   // the live price label read back: null for sold slots
                    { "soldOutVisible", slot.SoldOut != null && slot.SoldOut.activeSelf }
                });
            return new Dictionary<string, object>
            {
                { "open", true },
                { "money", screen.money },
                { "building", screen.building },
                { "picked", screen.picked },
                { "flying", screen.flying },
                { "offers", offers }
            };
        }
    }
}
