/*
 * Runs a pick-one overlay. Open creates the screen, and Build adds the chrome, an optional footer
 * button and a refresh button, then deals one slot per choice. Each slot holds its choice, its row
 * position and the holder that animates it. The card inside the holder is a rendered 3D card when
 * possible, otherwise a legacy card. Picking, re-rolling and the footer each check inputLocked and
 * building first, and a re-roll discards the row, clears the slots and deals the new choices in
 * their place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Pick 1-of-N card overlay on its own canvas. Cards are rendered 3D cards
    /// when available, with the legacy card as a fallback.
    /// </summary>
    public class CardSelectScreen : CardScreenBase<CardSelectScreen>
    {
        private class Slot : CardScreenBase.CardSlot
        {
            public CardChoice Choice;
        }

        // Size given to the legacy card when its template has none.
        private static readonly Vector2 LegacyCardSize = new Vector2(340f, 210f);
        private const float LegacyCardScale = 1.35f;

        /// <summary>
        /// Kept in dealt order, so a slot's position matches the index passed to onPick; only
        /// ClearCards empties it.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// One scale shared by every card in the current row, taken from RowScaleFor on the card
        /// count; BuildCard passes it to each holder.
        /// </summary>
        private float rowScale = 1f;
        private Action<int> onPick;
        /// <summary>
        /// When false, onPick fires as soon as a card is clicked; when true, it waits until the
        /// swipe and fly animations have finished.
        /// </summary>
        private bool animatePick;
        private Button footerButton;

        public static CardSelectScreen Open(string title, CardChoice[] cards,
            Action<int> onPick, string footerLabel, Action onFooter,
            Action onBack, bool footerEnabled = true, bool animatePick = false,
            RefreshDescriptor refresh = null)
        {
            CardSelectScreen screen = OpenScreen("CardSelectOverlay", onBack);
            // When OpenScreen gives null, Open returns null and nothing is built.
            if (screen == null) return null;
            // Both are set before Build runs, because Build wires the refresh button whose handler
            // reads refresh.
            screen.animatePick = animatePick;
            screen.refresh = refresh;
            screen.Build(title, cards, onPick, footerLabel, onFooter, footerEnabled);
            return screen;
        }

        private void Build(string title, CardChoice[] cards, Action<int> pick, string footerLabel, Action onFooter, bool footerEnabled)
        {
            onPick = pick;

            // The chrome asks for 3D support only when the renderer is available and at least one
            // choice wants a 3D card.
            bool any3D = Card3D.Available && cards.Any(c => c.Use3DCard);
            BuildChrome(title, 30f, CardScreenBase.RowBandHeight, FooterY, any3D, 0f);

            if (!string.IsNullOrEmpty(footerLabel))
            {
                footerButton = MenuButtons.CloneMenuButtonWithCoin(transform, "FooterButton", footerLabel,
                    () =>
                    {
                        // The footer first swipes every card away and calls onFooter only after
                        // that animation ends; inputLocked stays set, so clicks and re-rolls are
                        // ignored meanwhile.
                        if (inputLocked || building) return;
                        inputLocked = true;
                        StartCoroutine(DiscardAllRoutine(onFooter));
                    },
                    new Vector2(0f, FooterY));
                if (footerButton != null && !footerEnabled)
                    MenuButtons.SetMenuButtonDimmed(footerButton, true);
            }

            BuildRefreshButton(FooterY, () => Refresh());
            // footerButton is null here when no footer label was given.
            UiFactory.LayoutPair(refreshButton, footerButton, FooterY);
            Deal(cards);
        }

        private Coroutine Deal(CardChoice[] cards)
        {
            // Deal appends to slots, so the list must be empty first: Build calls it on a fresh
            // screen, and ReplaceRoutine clears the list before calling it.
            rowScale = RowScaleFor(cards.Length);
            for (int i = 0; i < cards.Length; i++)
                slots.Add(new Slot { Index = i, Home = CardScreenBase.RowSlot(i, cards.Length, rowScale), Choice = cards[i] });
            return StartCoroutine(DealRoutine(slots, BuildCard));
        }

        /// <summary>
        /// Discards every card and deals fresh ones in their place.
        /// </summary>
        private bool Refresh()
        {
            // Returns false and leaves the cards in place when input is locked, a deal is still
            // building, no refresh handler is set, or the handler returns no cards.
            if (inputLocked || building || refresh == null || refresh.OnRefresh == null) return false;
            RefreshResult next = refresh.OnRefresh();
            if (next == null || next.Cards == null) return false;

            // The coin count and the refresh button update at once, before the old cards leave.
            if (coinLabel != null) coinLabel.SetMoney(next.Money);
            UpdateRefreshButton(next.NextCost, next.NextFree, next.NextEnabled, footerButton, FooterY);
            StartCoroutine(ReplaceRoutine(next.Cards));
            return true;
        }

        protected override IList<Card3D> DealtCards()
        {
            // Gives one entry per slot, in slot order; a slot holding a legacy card gives null.
            return slots.Select(s => s.View as Card3D).ToList();
        }

        private IEnumerator ReplaceRoutine(CardChoice[] cards)
        {
            inputLocked = true;
            // Input stays locked during the discard and is released before the new deal starts;
            // Pick and Refresh still return early while building is set.
            yield return StartCoroutine(DiscardAllRoutine(null));
            ClearCards();
            inputLocked = false;
            yield return Deal(cards);
        }

        private void ClearCards()
        {
            // Destroying the holder also removes the card view parented under it.
            foreach (Slot slot in slots)
                if (slot.Mover != null) Destroy(slot.Mover.gameObject);
            slots.Clear();
        }

        private void BuildCard(Slot slot)
        {
            CardChoice choice = slot.Choice;
            // Copied into a local so the click closures capture this slot's index.
            int index = slot.Index;
            RectTransform marker;
            RectTransform holder = UiFactory.CreateScaleHolder(transform,
                "CardHolder", slot.Home, rowScale, out marker);
            slot.Mover = holder;

            if (choice.Use3DCard && Card3D.Available)
            {
                // If the 3D card can't be built, the code falls through to a legacy card in the
                // same holder.
                Card3D view = Build3DCard(choice, holder, marker, 768, () => Pick(index), false);
                if (view != null) { slot.View = view; return; }
            }

            // Fallback: the legacy card, for when the 3D card can't be rendered.
            GameObject card = LegacyCard.CloneCardTemplate(holder);
            RectTransform rt = card.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // A template narrower than 10 units counts as unsized and gets LegacyCardSize; the
            // 1.35 scale is applied after that.
            if (rt.sizeDelta.x < 10f) rt.sizeDelta = LegacyCardSize;
            card.transform.localScale = Vector3.one * LegacyCardScale;

            Button button = LegacyCard.SetCardData(card, null, choice.Label, choice.Localized, choice.Hover);
            if (choice.DarkCard) LegacyCard.DarkenCard(card);
            if (choice.IconLoader != null)
            {
                // The icon can arrive after this method returns; the null check on captured skips
                // a card destroyed in the meantime, and a null sprite changes nothing.
                GameObject captured = card;
                bool darkCard = choice.DarkCard;
                choice.IconLoader(delegate(Sprite sprite)
                {
                    if (captured == null || sprite == null) return;
                    // A dark card takes the icon as an overlay; any other card has its data set
                    // again, this time with the sprite.
                    if (darkCard) LegacyCard.SetOverlayIcon(captured, sprite);
                    else LegacyCard.SetCardData(captured, sprite, choice.Label, choice.Localized, choice.Hover);
                });
            }

            if (!string.IsNullOrEmpty(choice.Badge))
                LegacyCard.AddCornerBadge(card, choice.Badge, 0);
            if (!string.IsNullOrEmpty(choice.Badge2))
            {
                TMPro.TextMeshProUGUI badgeText = LegacyCard.AddCornerBadge(card, choice.Badge2, 1);
                if (choice.Badge2Color.HasValue) badgeText.color = choice.Badge2Color.Value;
            }

            // When SetCardData returns no button, the legacy card gets no click handler.
            if (button != null) button.onClick.AddListener(() => Pick(index));
        }

        private bool Pick(int index)
        {
            if (inputLocked || building) return false;
            if (index < 0 || index >= slots.Count) return false;
            // inputLocked is never cleared here, so once a pick is accepted, later clicks,
            // re-rolls and the footer are ignored.
            inputLocked = true;

            // On-select applies the instant the player commits.
            CardChoice choice = slots[index].Choice;
            // OnPickStart runs before any animation, whether or not animatePick is set.
            if (choice != null && choice.OnPickStart != null) choice.OnPickStart();

            if (!animatePick)
            {
                if (onPick != null) onPick(index);
                return true;
            }
            StartCoroutine(PickRoutine(index));
            return true;
        }

        private IEnumerator PickRoutine(int index)
        {
            Slot chosen = slots[index];
            FreezeAll(slots);
            // running counts animations still in progress: the value SwipeOutAll returns is added,
            // each done callback subtracts one, and the loop waits one frame at a time until it
            // reaches zero.
            int running = 0;
            running += SwipeOutAll(slots, () => running--, chosen); // keep the chosen card for the fly
            if (chosen.Mover != null)
            {
                running++;
                StartCoroutine(FlyToDeckRoutine(chosen.Mover, chosen.View, 0f, () => running--));
            }
            while (running > 0) yield return null;
            if (onPick != null) onPick(index);
        }

        private IEnumerator DiscardAllRoutine(Action done)
        {
            FreezeAll(slots);
            int running = 0;
            // Uses the same counting as PickRoutine, but every card leaves; done may be null and
            // runs after the last card is gone.
            running += SwipeOutAll(slots, () => running--);
            while (running > 0) yield return null;
            if (done != null) done();
        }
    }
}
