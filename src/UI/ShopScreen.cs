/*
 * Runs the shop overlay from opening to CONTINUE. Open sets the callbacks and Build lays out up to
 * six cells and the footer buttons, then deals a card view into every unsold cell. Buy checks the
 * purse, asks the onBuy callback, then flies the view to the deck while the flying counter blocks
 * refresh and continue. Refresh asks the refresh descriptor for new offers, discards the unsold
 * views, swaps offers into the same slots and deals again. Continue discards the unsold views and
 * then calls onContinue. The shared money copy, the flying counter and the base's inputLocked and
 * building flags gate every action.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Laundry.InputDevices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // The shop: up to six offers in a three-by-two grid of cells. Buying flies the card into
    // the deck (or the item into the inventory) and marks the slot sold. A refresh discards
    // the unsold offers and deals new ones in their place; sold slots keep their marker.
    // CONTINUE discards what is left and ends the node.
    public class ShopScreen : CardScreenBase<ShopScreen>
    {
        // Cards and items shrink in the shop so all six fit.
        private const float ShopScale = 0.6f;
        /// <summary>
        /// Passed as the height argument to both Build3DItem and Build3DCard for every shop view.
        /// </summary>
        private const int ShopRtHeight = 512;
        private const int Columns = 3;
        private const int Rows = 2;
        /// <summary>
        /// Distance between column centers; also the sold-out label width and the main term of
        /// BandWidth.
        /// </summary>
        private const float ColumnSpacing = 300f;
        private const float RowGap = 24f;
        /// <summary>
        /// Vertical offset of the grid's middle; CellCenter places both rows around it.
        /// </summary>
        private const float BandY = 15f;
        /// <summary>
        /// Y of the refresh and CONTINUE buttons, which LayoutPair sets side by side.
        /// </summary>
        private const float ShopFooterY = -445f;
        private const float CellBottomPad = 40f;
        private const string SoldOutLabel = "SOLD OUT";
        private const float SoldOutFontSize = 40f;
        // Unaffordable offers stay visible but fade out.
        private const float UnaffordableAlpha = 0.35f;
        /// <summary>
        /// Shake amplitude in pixels and, below, its length in unscaled seconds.
        /// </summary>
        private const float RefuseShakePx = 6f;
        private const float RefuseShakeSec = 0.25f;

        /// <summary>
        /// One slot per cell for the life of the screen: Refresh swaps its Offer but keeps Cell and
        /// SoldOut. Index and Home are set in BuildCell, and Mover and View in BuildSlotView.
        /// </summary>
        private sealed class ShopSlot : CardScreenBase.CardSlot
        {
            public ShopOffer Offer;
            public RectTransform Cell;
            public GameObject SoldOut;
            // True from the buy until the card has landed in the deck.
            public bool Flying;
        }

        private readonly List<ShopSlot> slots = new List<ShopSlot>();
        /// <summary>
        /// Gets the offer index; a null result means the purchase was refused and nothing on screen
        /// changes.
        /// </summary>
        private System.Func<int, ShopBuyResult> onBuy;
        private System.Action onContinue;
        private Button continueButton;
        // Buys still flying into the deck; blocks refresh until they land.
        private int flying;
        /// <summary>
        /// Local copy of the purse, taken from buy and refresh results and reread on session
        /// change; the Buy price check and price fading use it.
        /// </summary>
        private int money;
        /// <summary>
        /// Keeps the missing-view warning to one log line per shop screen.
        /// </summary>
        private bool missingViewWarned;

        // Shop card height; each cell adds a bottom pad under the card.
        private static float CardH => PreviewRig.VisibleUiHeight * ShopScale;
        private static float CellH => CardH + CellBottomPad;
        // Two rows, the row gap between them and a bottom pad.
        private static float BandHeight => 2f * CellH + RowGap + CellBottomPad;
        /// <summary>
        /// Three columns plus 40 px of margin: 3 × 300 + 40 = 940.
        /// </summary>
        private static float BandWidth => Columns * ColumnSpacing + 40f;
        /// <summary>
        /// CellH − CardH is always the 40 px pad, so this is 20: the card sits 20 px above the cell
        /// center, leaving the pad below it.
        /// </summary>
        private static float HolderY => CellH * 0.5f - CardH * 0.5f;

        // Cell centers, Y up. Offer i sits in column i % 3 and row i / 3 (row 0 on top).
        private static Vector2 CellCenter(int index)
        {
            int row = index / Columns;
            float x = (index % Columns - 1) * ColumnSpacing;
            // Row centers are CellH + RowGap apart. Index 4: row 1, column 1, so x = 0 and y = 15
            // − 0.5 × (CellH + 24); index 0 gets x = −300 and the mirrored upper y.
            float y = BandY + (0.5f - row) * (CellH + RowGap);
            return new Vector2(x, y);
        }

        // Opens the shop overlay. Returns null if the overlay can't be created.
        public static ShopScreen Open(string title, ShopOffer[] offers,
            System.Func<int, ShopBuyResult> buyFn, RefreshDescriptor refreshDescriptor,
            System.Action continueFn, System.Action onBack)
        {
            // When the overlay can't be created, Open returns null without touching any callback.
            var screen = OpenScreen("ShopOverlay", onBack);
            if (screen == null) return null;
            // Set before Build so that every button and card click made after it finds its
            // callback in place.
            screen.onBuy = buyFn;
            screen.onContinue = continueFn;
            screen.refresh = refreshDescriptor;
            screen.Build(title, offers);
            return screen;
        }

        private void Build(string title, ShopOffer[] offers)
        {
            // With no current run state the purse reads as 0, so every priced offer fades.
            money = RoguelikeState.Current != null ? RoguelikeState.Current.Money : 0;
            BuildChrome(title, BandY, BandHeight, ShopFooterY, true, BandWidth);

            // Offers past the sixth are ignored, and fewer offers mean fewer cells; slots.Count
            // always equals this count.
            int count = Mathf.Min(offers.Length, Columns * Rows);
            for (int i = 0; i < count; i++)
                BuildCell(i, offers[i]);

            BuildRefreshButton(ShopFooterY, () => Refresh());
            continueButton = MenuButtons.CloneMenuButton(
                transform, "ContinueButton", "CONTINUE",
                () => Continue(), new Vector2(0f, ShopFooterY));
            // The clone may fail; every later use of continueButton checks for null.
            if (continueButton != null) MenuButtons.FitButtonToLabel(continueButton);
            UiFactory.LayoutPair(refreshButton, continueButton, ShopFooterY);
            // No views exist yet, so this only sets each offer's Affordable flag.
            RefreshAffordability();

            // Runs as a coroutine; the views appear as the deal routine calls BuildSlotView for
            // each slot.
            DealUnsold();
        }

        // One offer cell: the anchor that carries the shop card, and the sold-out label.
        private void BuildCell(int index, ShopOffer offer)
        {
            var go = new GameObject("ShopCell_" + index, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var cell = go.GetComponent<RectTransform>();
            cell.pivot = cell.anchorMin = cell.anchorMax = new Vector2(0.5f, 0.5f);
            // A zero-size, centered anchor; the card holder and the sold-out label are positioned
            // relative to it.
            cell.sizeDelta = Vector2.zero;
            cell.anchoredPosition = CellCenter(index);

            var slot = new ShopSlot { Index = index, Home = new Vector2(0f, HolderY), Offer = offer, Cell = cell };
            var soldGo = new GameObject("SoldOut", typeof(RectTransform));
            soldGo.transform.SetParent(cell, false);
            var soldRect = soldGo.GetComponent<RectTransform>();
            soldRect.pivot = soldRect.anchorMin = soldRect.anchorMax = new Vector2(0.5f, 0.5f);
            soldRect.anchoredPosition = new Vector2(0f, HolderY);
            // The label covers one column width and one card height, centered where the card sits.
            soldRect.sizeDelta = new Vector2(ColumnSpacing, CardH);
            UiFactory.CreateText(soldRect, "Label", SoldOutLabel, SoldOutFontSize,
                Vector2.zero, soldRect.sizeDelta, TextAlignmentOptions.Center);
            // Hidden until MarkSold; nothing here ever hides it again.
            soldGo.SetActive(false);
            slot.SoldOut = soldGo;
            // An offer already sold when the shop opens shows the marker, and BuildSlotView gives
            // it no view.
            if (offer != null && offer.Sold) MarkSold(slot);

            // Cells are added in index order, so slots[i].Index == i, which Buy relies on when it
            // indexes slots directly.
            slots.Add(slot);
        }

        private void BuildSlotView(ShopSlot slot)
        {
            if (slot.Offer == null || slot.Offer.Sold) return;
            var holder = UiFactory.CreateScaleHolder(slot.Cell, "ScaleHolder",
                slot.Home, ShopScale, out RectTransform anchored);
            // Copied into a local so each click handler buys its own slot.
            int captured = slot.Index;
            ICardView view = null;
            // Item offers with an item get an item view; any other offer with a card gets a card
            // view, and otherwise view stays null.
            if (slot.Offer.Kind == ShopOfferKind.Item && slot.Offer.Item != null)
                view = Build3DItem(slot.Offer.Item, holder, anchored, ShopRtHeight,
                    () => Buy(captured));
            else if (slot.Offer.Card != null)
                view = Build3DCard(slot.Offer.Card, holder, anchored, ShopRtHeight,
                    () => Buy(captured), true);
            // Without a view the holder is destroyed and Mover stays null, so Buy refuses this
            // slot.
            if (view == null)
            {
                if (!missingViewWarned)
                {
                    missingViewWarned = true;
                    Log.Warn("Shop: could not build a 3D view for " + slot.Offer.OfferId
                        + "; reinstall the mod if this repeats.");
                }
                Destroy(holder.gameObject);
                return;
            }
            // The holder is what flies to the deck and what shakes on refusal.
            slot.Mover = holder;
            slot.View = view;
            // Price tag on the card: a minus and the cost, with the coin sprite.
            view.SetCenterLabel(PriceLabel(slot.Offer), CoinHud.CoinSprite,
                PriceColor(slot.Offer), CoinHud.IconColor);
            ICardView captured2 = view;
            // While hovered, the card shows its silhouette.
            view.HoverChanged += on => captured2.SetSilhouette(on);
        }

        /// <summary>
        /// A price of 25 gives "-25".
        /// </summary>
        private static string PriceLabel(ShopOffer offer) => "-" + offer.Price.ToString();
        private static Color PriceColor(ShopOffer offer)
        {
            Color c = CoinHud.SpendColor;
            // Full alpha when affordable, 0.35 otherwise; a null offer counts as unaffordable.
            return new Color(c.r, c.g, c.b, offer != null && offer.Affordable ? 1f : UnaffordableAlpha);
        }

        // Deals a card for every offer that isn't sold
        // (the initial deal, and each new set after a refresh — sold cards stay gone).
        private Coroutine DealUnsold()
        {
            // A snapshot taken now; the coroutine is returned so ReplaceRoutine can wait for the
            // deal to end.
            var pending = slots.Where(s => s.Offer != null && !s.Offer.Sold).ToList();
            return StartCoroutine(DealRoutine(pending, BuildSlotView));
        }

        // Called when a card is clicked. Locked while the screen is busy so a double tap
        // can't buy the same slot twice.
        private bool Buy(int index)
        {
            if (inputLocked || building) return false;
            if (index < 0 || index >= slots.Count) return false;
            var slot = slots[index];
            // A null Mover means no view was built, so there is nothing to fly.
            if (slot.Flying || slot.Offer == null || slot.Offer.Sold || slot.Mover == null) return false;
            // An equal price is allowed: 30 coins buys a 30-coin offer.
            if (slot.Offer.Price > money)
            {
                // Out of coin: the card refuses with a little side shake and changes nothing.
                slot.Mover.anchoredPosition = slot.Home;
                StartCoroutine(ShakeRoutine(slot.Mover));
                return false;
            }
            // With no onBuy callback the result is null and the buy is refused.
            var result = onBuy != null ? onBuy(index) : null;
            if (result == null)
                return false;
            // The new purse comes from the result, not from subtracting the price here.
            money = result.Money;
            if (coinLabel != null) coinLabel.SetMoney(money);
            // Marked sold at once, so a second click fails the check above even while the card is
            // still flying.
            slot.Offer.Sold = true;
            UpdateRefreshButton(result.RefreshCost, result.FreeRefreshes, result.RefreshEnabled,
                continueButton, ShopFooterY);
            // Refades the other offers against the lower purse; the sold offer becomes
            // unaffordable.
            RefreshAffordability();
            var bought = slot.Offer.Card;
            // Calls the card's pick-start hook when it has one, otherwise the item's.
            if (bought != null && bought.OnPickStart != null) bought.OnPickStart.Invoke();
            else if (slot.Offer.Item != null && slot.Offer.Item.OnPickStart != null)
                slot.Offer.Item.OnPickStart();
            StartCoroutine(BuyRoutine(slot));
            return true;
        }

        private IEnumerator BuyRoutine(ShopSlot slot)
        {
            // StartCoroutine runs this up to its first yield before Buy returns, so Flying and the
            // counter are already set when Buy reports success.
            slot.Flying = true;
            flying++;
            CardScreenBase.FreezeSlot(slot);
            yield return StartCoroutine(FlyToDeckRoutine(slot.Mover, slot.View, 0f, null));
            // The view is removed only after it has landed in the deck.
            ClearView(slot);
            MarkSold(slot);
            slot.Flying = false;
            flying--;
        }

        private static void ClearView(ShopSlot slot)
        {
            // Fields are nulled so later checks read the slot as having no view.
            if (slot.Mover != null) Destroy(slot.Mover.gameObject);
            slot.Mover = null;
            slot.View = null;
        }

        private static void MarkSold(ShopSlot slot)
        {
            if (slot.SoldOut != null) slot.SoldOut.SetActive(true);
        }

        // Re-checks every offer against the purse; unaffordable price tags fade out.
        private void RefreshAffordability()
        {
            foreach (var slot in slots)
            {
                if (slot.Offer == null) continue;
                // A sold offer is never affordable.
                slot.Offer.Affordable = !slot.Offer.Sold && slot.Offer.Price <= money;
                // Slots without a view only get their flag updated.
                if (slot.View != null)
                    slot.View.SetCenterLabel(
                        PriceLabel(slot.Offer), CoinHud.CoinSprite,
                        PriceColor(slot.Offer), CoinHud.IconColor);
            }
        }

        // Re-read the purse so the UI matches the current session.
        protected override void OnSessionChanged()
        {
            base.OnSessionChanged();
            money = RoguelikeState.Current != null ? RoguelikeState.Current.Money : 0;
            RefreshAffordability();
        }

        // The band's cards in grid order; sold or flying slots hold null.
        protected override IList<Card3D> DealtCards()
        {
            var cards = new List<Card3D>();
            foreach (var slot in slots)
            {
                while (cards.Count < slot.Index) cards.Add(null);
                // Item views are not Card3D, so the cast gives null for them.
                cards.Add(slot.Flying ? null : slot.View as Card3D);
            }
            return cards;
        }

        // Refuse to buy: the card shakes a few px to and fro and settles back, untouched.
        private IEnumerator ShakeRoutine(RectTransform rect)
        {
            // The card may be destroyed mid-shake, so each step checks rect again.
            if (rect == null) yield break;
            Vector2 origin = rect.anchoredPosition;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                // Counts t from 0 to 1 over 0.25 s of unscaled time, so the shake runs even when
                // time is paused.
                t += Time.unscaledDeltaTime / RefuseShakeSec;
                // Three full swings that shrink linearly; at t = 1/12 the offset is 6 × 11/12 =
                // 5.5 px.
                float d = Mathf.Sin(t * Mathf.PI * 6f) * RefuseShakePx * (1f - t);
                rect.anchoredPosition = origin + new Vector2(d, 0f);
                yield return null;
            }
            // The last step can overshoot 1, so the exact origin is restored.
            if (rect != null) rect.anchoredPosition = origin;
        }

        // Spends coin on fresh offers: unsold cards are discarded and the new set is dealt.
        // Sold slots stay sold and empty.
        private bool Refresh()
        {
            // Refused while any buy is still flying, so a fresh deal can't land on a flying card's
            // slot.
            if (inputLocked || building || flying > 0 || refresh == null || refresh.OnRefresh == null)
                return false;
            var result = refresh.OnRefresh();
            // A null result or offer list leaves the purse, buttons and cards unchanged.
            if (result == null || result.Offers == null)
                return false;
            money = result.Money;
            if (coinLabel != null) coinLabel.SetMoney(money);
            UpdateRefreshButton(result.NextCost, result.NextFree, result.NextEnabled,
                continueButton, ShopFooterY);
            StartCoroutine(ReplaceRoutine(result.Offers));
            return true;
        }

        private IEnumerator ReplaceRoutine(ShopOffer[] offers)
        {
            // Locks buys, refresh and continue while the old cards leave.
            inputLocked = true;
            yield return StartCoroutine(DiscardUnsoldRoutine());
            foreach (var slot in slots)
            {
                ClearView(slot);
                // An index past the new list, or a null entry, keeps the slot's current offer.
                if (slot.Index < offers.Length && offers[slot.Index] != null)
                {
                    slot.Offer = offers[slot.Index];
                    // An incoming offer already marked sold shows the marker and is skipped by the
                    // deal.
                    if (slot.Offer.Sold) MarkSold(slot);
                }
            }
            RefreshAffordability();
            inputLocked = false;
            // Yielding the returned coroutine makes this routine end only when the new deal ends.
            yield return DealUnsold();
        }

        // Waits for every unsold card mid-discard so the next deal doesn't stack on top of them.
        private IEnumerator DiscardUnsoldRoutine()
        {
            FreezeAll(slots);
            int running = 0;
            // SwipeOutAll reports how many swipes it started, and each finished swipe counts down.
            running += SwipeOutAll(slots, () => running--);
            while (running > 0) yield return null;
        }

        // CONTINUE: unsold cards fly away before the node closes, and
        // the buttons lock so a mid-discard refresh can't fire.
        private bool Continue()
        {
            if (inputLocked || building || flying > 0) return false;
            // Locks at once so a second tap or a refresh during the discard is refused.
            inputLocked = true;
            StartCoroutine(ContinueRoutine());
            return true;
        }

        private IEnumerator ContinueRoutine()
        {
            if (continueButton != null) continueButton.interactable = false;
            if (refreshButton != null) refreshButton.interactable = false;
            yield return StartCoroutine(DiscardUnsoldRoutine());
            // Runs only after every unsold card has left the screen.
            if (onContinue != null) onContinue();
        }

    }
}
