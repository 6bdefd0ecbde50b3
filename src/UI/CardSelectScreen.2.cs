/*
 * Shows a row of choice cards with an optional continue button and an optional paid reroll. Open
 * creates the overlay and stores the pick-animation flag and reroll descriptor. Build then adds
 * the footer and reroll buttons and starts a coroutine that builds the cards one frame apart and
 * slides each one in. Four parallel lists hold each card's holder, slot, 3D view and choice at the
 * same index. The inherited picked and building flags gate clicks: a pick, the footer and a reroll
 * each set picked before their fade. The static Simulate methods call these same paths on
 * whichever instance is current.
 */
using Landfall.TABS;
using Landfall.TABS.Workshop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Card selection overlay: a row of cards centered over the card backdrop, an optional footer
    // button that clears the row and continues, an optional reroll button and the coin counter.
    public class CardSelectScreen : CardScreenBase
    {
        /// <summary>
        /// Null whenever the current overlay is not a CardSelectScreen, so IsOpen is false and
        /// every Simulate method returns false.
        /// </summary>
        private static CardSelectScreen Instance =>
            Current as CardSelectScreen;

        // pick: zero-based index of the card kept.
        // footerEnabled: when false the footer button is shown dimmed.
        // refresh: optional reroll control placed beside the footer button.
        public static CardSelectScreen Open(
            string title,
            CardChoice[] cards,
            Action<int> onPick,
            string footerLabel,
            Action onFooter,
            Action onBack,
            bool footerEnabled = true,
            bool animatePick = false,
            RefreshDescriptor refresh = null)
        {
            var screen = OpenOverlay<CardSelectScreen>("CardSelectOverlay");
            // When the overlay cannot be opened, nothing is built and callers receive null.
            if (screen == null)
            {
                return null;
            }
            // Both values are set before Build, because Build reads refresh to decide whether to
            // add the reroll button.
            screen.animatePick = animatePick;
            screen.refresh = refresh;
            screen.Build(title, cards, onPick, footerLabel, onFooter, onBack, footerEnabled);
            return screen;
        }

        public static bool IsOpen => Instance != null;

        /// <summary>
        /// Register appends to all four lists together and ClearCards empties them together, so
        /// index i refers to the same card in each; card3Ds holds null for prefab cards.
        /// </summary>
        private readonly List<RectTransform> cardRects = new List<RectTransform>();
        private readonly List<Vector2> cardSlots = new List<Vector2>();
        private readonly List<Card3D> card3Ds = new List<Card3D>();
        private readonly List<CardChoice> choices = new List<CardChoice>();
        private Action<int> onPick;
        private bool animatePick;
        private Button footerButton;
        private Button refreshButton;
        private RefreshDescriptor refresh;
        /// <summary>
        /// Set once per row in BuildAndSwipeInRoutine before any holder is created, because
        /// CreateHolder scales each holder by it.
        /// </summary>
        private float rowScale = 1f; // holder scale for the last built row

        private void Build(
            string title,
            CardChoice[] cards,
            Action<int> pick,
            string footerLabel,
            Action onFooter,
            Action onBack,
            bool footerEnabled)
        {
            onPick = pick;
            // A 3D card counts only when Card3D is available, matching the check BuildCard makes
            // before building one.
            bool any3D = Card3D.Available && cards.Any(c => c.Use3DCard);
            BuildChrome(title, 30f, RowBandHeight, FooterY, any3D, 0f);

            // With an empty label no footer is created, footerButton stays null, and
            // SimulateFooter returns false.
            if (!string.IsNullOrEmpty(footerLabel))
            {
                // Fade the whole row away before continuing.
                footerButton = UiFactory.CloneMenuButtonWithCoin(transform, "FooterButton", footerLabel, () =>
                {
                    // The first click sets picked and it is never cleared afterwards, so a second
                    // click cannot start another fade; onFooter runs only once every card has
                    // left.
                    if (picked) return;
                    picked = true;
                    StartCoroutine(DiscardAllRoutine(onFooter));
                }, new Vector2(0f, FooterY));
                if (footerButton != null && !footerEnabled)
                {
                    UiFactory.SetMenuButtonDimmed(footerButton, true);
                }
            }

            if (refresh != null)
            {
                refreshButton = UiFactory.CloneMenuButtonWithCoin(
                    transform,
                    "RefreshButton",
                    RefreshLabel(refresh.Cost, refresh.Free),
                    () => Refresh(),
                    new Vector2(0f, FooterY));
                // The coin is hidden while free rerolls remain; for example, Free = 2 shows the
                // label with no coin, and Free = 0 shows the coin beside the cost.
                UiFactory.SetCoinVisible(refreshButton, refresh.Free <= 0);
                if (refreshButton != null && !refresh.Enabled)
                {
                    UiFactory.SetMenuButtonDimmed(refreshButton, true);
                }
            }
            // Either button may be null here when its feature is not used.
            LayoutFooterPair(refreshButton, footerButton, FooterY);

            // Without a back handler, back simply closes the overlay.
            OnBack = onBack ?? new Action(Close);
            // Cards appear over the next frames, not before Open returns; building stays true
            // until the last card has been created.
            StartCoroutine(BuildAndSwipeInRoutine(cards));
        }

        // Pay the reroll cost via the descriptor, then fade the current row out and swipe a fresh
        // row in. Disables interaction while the swap runs. Returns false when there is no
        // descriptor, it yields no cards, or a pick is already under way.
        private bool Refresh()
        {
            if (picked || refresh == null || refresh.OnRefresh == null)
            {
                return false;
            }
            // The descriptor's callback runs first and supplies the new cards, money and
            // next-reroll state; a null result leaves the screen unchanged.
            var refreshed = refresh.OnRefresh();
            if (refreshed == null || refreshed.Cards == null)
            {
                return false;
            }
            if (coinLabel != null)
            {
                coinLabel.SetMoney(refreshed.Money);
            }
            if (refreshButton != null)
            {
                // Reflect the next reroll's cost immediately while the old row fades out.
                UiFactory.RelabelCoinButton(refreshButton, RefreshLabel(refreshed.NextCost, refreshed.NextFree));
                UiFactory.SetCoinVisible(refreshButton, refreshed.NextFree <= 0);
                UiFactory.SetMenuButtonDimmed(refreshButton, !refreshed.NextEnabled);
                LayoutFooterPair(refreshButton, footerButton, FooterY);
            }
            // StartCoroutine runs ReplaceRoutine up to its first yield straight away, so picked is
            // already true on return and a second reroll in the same frame is rejected.
            StartCoroutine(ReplaceRoutine(refreshed.Cards));
            return true;
        }

        // Automation seam: refresh without clicking the screen button.
        public static bool SimulateRefresh()
        {
            CardSelectScreen screen = Instance;
            return screen != null && screen.Refresh();
        }

        // Automation seam: run the footer action (discard-all + continue) without a click.
        public static bool SimulateFooter()
        {
            CardSelectScreen screen = Instance;
            if (screen == null || screen.footerButton == null || screen.picked)
            {
                return false;
            }
            // A button that cannot be clicked cannot be simulated either.
            if (!screen.footerButton.interactable)
            {
                return false;
            }
            // Runs the same listener as a real click, so picked is set and the
            // discard-then-continue fade starts.
            screen.footerButton.onClick.Invoke();
            return true;
        }

        // The current row fades out (leaving the table clear), then the new cards build and
        // swipe in. Same choreography as the footer's pick-then-continue, minus the continue.
        private IEnumerator ReplaceRoutine(CardChoice[] cards)
        {
            picked = true; // block re-entry (double clicks) and back during the swap
            yield return StartCoroutine(DiscardAllRoutine(null));
            // Old holders are destroyed only after their fade has finished; picked is reset before
            // the rebuild so that, during the swipe-in, only building blocks picks.
            ClearCards();
            picked = false;
            yield return StartCoroutine(BuildAndSwipeInRoutine(cards));
        }

        private void ClearCards()
        {
            for (int i = 0; i < cardRects.Count; i++)
            {
                if (cardRects[i] != null)
                {
                    // Destroying the holder also removes the card and shadow parented under it.
                    Destroy(cardRects[i].gameObject);
                }
            }
            cardRects.Clear();
            cardSlots.Clear();
            card3Ds.Clear();
            choices.Clear();
        }

        private RectTransform CreateHolder(Vector2 position, out RectTransform holderShadow)
        {
            var go = new GameObject("CardHolder", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var holder = go.GetComponent<RectTransform>();
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.sizeDelta = Vector2.zero;
            holder.anchoredPosition = position;
            // The scale applies to the whole holder, so the card inside keeps its own scale on top
            // of it, such as the prefab card's 1.35.
            holder.localScale = Vector3.one * rowScale;

            var shadow = new GameObject("ShadowLayer", typeof(RectTransform));
            shadow.transform.SetParent(holder, false);
            holderShadow = shadow.GetComponent<RectTransform>();
            UiFactory.Stretch(holderShadow);
            return holder;
        }

        private void BuildCard(CardChoice choice, int index, Vector2 position)
        {
            RectTransform holder = CreateHolder(position, out RectTransform shadow);

            // If the 3D build returns null, execution continues to the prefab card, so every call
            // registers exactly one card.
            if (choice.Use3DCard && Card3D.Available)
            {
                int capturedIndex3D = index;
                var card3d = Build3DCard(
                    choice,
                    holder,
                    shadow,
                    768,
                    () => Pick(capturedIndex3D),
                    false);
                // The 3D card is centred on its holder, and the holder carries the row position.
                if (card3d != null)
                {
                    card3d.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                    Register(holder, position, card3d, choice);
                    return;
                }
                // 3D failed: fall through to the prefab card.
            }

            var card = UiFactory.CloneCardTemplate(holder);
            var rect = card.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A template with almost no width is given a fixed size; for example, a width of 0
            // becomes 340 by 210.
            if (rect.sizeDelta.x < 10f)
            {
                rect.sizeDelta = new Vector2(340f, 210f);
            }
            card.transform.localScale = Vector3.one * 1.35f;

            var button = UiFactory.SetCardData(card, null, choice.Label, choice.Localized, choice.Hover);
            if (choice.DarkCard)
            {
                UiFactory.DarkenCard(card);
            }
            if (choice.IconLoader != null)
            {
                var captured = card;
                bool darkCard = choice.DarkCard;
                // The loader may answer later, after a reroll has destroyed the card; the captured
                // null check then drops the sprite. Dark cards get the sprite as an overlay icon,
                // while other cards have their data set again with the sprite.
                choice.IconLoader(sprite =>
                {
                    if (captured == null || sprite == null)
                    {
                        return;
                    }
                    if (darkCard)
                    {
                        UiFactory.SetOverlayIcon(captured, sprite);
                    }
                    else
                    {
                        UiFactory.SetCardData(captured, sprite, choice.Label, choice.Localized, choice.Hover);
                    }
                });
            }
            if (!string.IsNullOrEmpty(choice.Badge))
            {
                UiFactory.AddCornerBadge(card, choice.Badge, 0);
            }
            if (!string.IsNullOrEmpty(choice.Badge2))
            {
                // A second corner tag, tinted when a colour is set.
                TextMeshProUGUI badge2 = UiFactory.AddCornerBadge(card, choice.Badge2, 1);
                if (choice.Badge2Color.HasValue)
                {
                    badge2.color = choice.Badge2Color.Value;
                }
            }

            // Because cards are registered in build order, the index passed to Pick equals the
            // card's position in the lists.
            Register(holder, position, null, choice);
            if (button != null)
            {
                int capturedIndex = index;
                button.onClick.AddListener(() => Pick(capturedIndex));
            }
        }

        private void Register(RectTransform rt, Vector2 slot, Card3D card3d, CardChoice choice)
        {
            cardRects.Add(rt);
            cardSlots.Add(slot);
            card3Ds.Add(card3d);
            choices.Add(choice);
        }

        /// <summary>
        /// Returns true when the pick is accepted, whether onPick runs now or after the animation.
        /// </summary>
        private bool Pick(int index)
        {
            if (picked || building)
            {
                // No picking while cards are still swiping in or after a pick.
                return false;
            }
            if (index < 0 || index >= cardRects.Count)
            {
                return false;
            }
            picked = true;
            // OnPickStart runs before onPick on both paths.
            if (index < choices.Count && choices[index] != null && choices[index].OnPickStart != null)
            {
                choices[index].OnPickStart();
            }
            // On this path the cards stay where they are, and picked remains set, so later clicks
            // are ignored.
            if (!animatePick)
            {
                // Fire the callback right away on the click that triggered the pick.
                if (onPick != null)
                {
                    onPick(index);
                }
                return true;
            }
            StartCoroutine(PickRoutine(index));
            return true;
        }

        // Automation seam: pick card `index` (0=left..2=right) without clicking the screen button.
        public static bool SimulatePick(int index)
        {
            CardSelectScreen screen = Instance;
            return screen != null && screen.Pick(index);
        }

        private IEnumerator PickRoutine(int index)
        {
            FreezeCardsForAnimation();
            int running = 0;
            // The target lies below the overlay; for example, with a height of 1080 and an
            // overshoot of 200, it is -1280.
            float overshoot = -OverlayHeight() - SwipeOutOvershoot;
            int stagger = 0;
            for (int i = 0; i < cardRects.Count; i++)
            {
                if (i == index || cardRects[i] == null)
                {
                    continue;
                }
                running++;
                // The cards that were not picked leave 0.08 seconds apart, 0, 0.08, 0.16 and so
                // on, counted only over cards that exist. Each completion callback decrements
                // running, and the loop below waits for it to reach zero.
                StartCoroutine(SwipeOutRoutine(cardRects[i], overshoot, stagger++ * 0.08f, () => running--));
            }
            // The index was range-checked in Pick, but the holder can still be null if it has
            // already been destroyed.
            if (cardRects[index] != null)
            {
                running++;
                StartCoroutine(FlyToDeckRoutine(cardRects[index], card3Ds[index], 0f, () => running--));
            }
            while (running > 0)
            {
                yield return null;
            }
            // onPick fires only after every swipe and the fly-to-deck animation have finished.
            if (onPick != null)
            {
                onPick(index);
            }
        }

        private void FreezeCardsForAnimation()
        {
            for (int i = 0; i < cardRects.Count; i++)
            {
                // Uses the same index into both lists, which relies on Register keeping them
                // aligned.
                FreezeView(cardRects[i] != null ? cardRects[i].gameObject : null, card3Ds[i]);
            }
            ClearBackdropHover();
        }

        // Fade the whole row away together. Used by the footer's continue button and by the
        // reroll before the new row builds. Interaction stays disabled through the fade.
        private IEnumerator DiscardAllRoutine(Action done)
        {
            FreezeCardsForAnimation();
            int running = 0;
            float overshoot = -OverlayHeight() - SwipeOutOvershoot;
            int stagger = 0;
            // Unlike PickRoutine, no card is spared, so the table ends up empty.
            for (int i = 0; i < cardRects.Count; i++)
            {
                if (cardRects[i] == null)
                {
                    continue;
                }
                running++;
                StartCoroutine(SwipeOutRoutine(cardRects[i], overshoot, stagger++ * 0.08f, () => running--));
            }
            while (running > 0)
            {
                yield return null;
            }
            // ReplaceRoutine passes null, so only the footer continues after the fade.
            if (done != null)
            {
                done();
            }
        }

        // Cards enter one after another (staggered by when they were added) rather than all
        // sliding in at once.
        private IEnumerator BuildAndSwipeInRoutine(CardChoice[] cards)
        {
            building = true;
            int cardCount = cards.Length;
            // Computed before any card is built so that slots and holder scale agree for the whole
            // row.
            rowScale = RowScaleFor(cardCount);
            float started = Time.unscaledTime;
            for (int i = 0; i < cardCount; i++)
            {
                Vector2 startPosition = RowSlot(i, cardCount, rowScale);
                int before = cardRects.Count;
                BuildCard(cards[i], i, startPosition);
                // The new card is taken from the end of the list only if BuildCard actually added
                // one.
                RectTransform rt = cardRects.Count > before ? cardRects[cardRects.Count - 1] : null;
                if (rt != null)
                {
                    // Each card starts SwipeInDistance to the side of its slot, and SwipeInOne
                    // moves it to the slot.
                    rt.anchoredPosition = startPosition + new Vector2(SwipeInDistance, 0f);
                    Card3D card3d = card3Ds[card3Ds.Count - 1];
                    if (card3d != null)
                    {
                        card3d.SyncShadow();
                    }
                    // The delay is the card's target stagger minus the time already spent
                    // building; for example, card 2 targets 0.16 seconds, so if 0.05 seconds have
                    // passed it waits 0.11 seconds. A slow build clamps the delay to 0.
                    float remaining = Mathf.Max(0f, i * 0.08f - (Time.unscaledTime - started));
                    StartCoroutine(SwipeInOne(rt, startPosition, remaining));
                }
                yield return null; // let the per-frame Card3D setup run between cards
            }
            // This is cleared once the last card is created, not when its swipe ends, so picks are
            // accepted while the final cards are still sliding in.
            building = false;
        }
    }
}
