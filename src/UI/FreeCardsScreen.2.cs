/*
 * Shows a row of card slots in an overlay where each click on a hidden slot asks the supplied
 * reveal callback for a new CardChoice, spins the 3D card to its edge, rebuilds it with the new
 * face and spins it back. Input is gated by shared state: the building flag during the staggered
 * swipe-in, the revealing counter while spins run, and picked once continue has begun. When every
 * slot is revealed, a transparent continue button fades in. Continuing freezes the views, flies
 * each card away on a stagger and calls the continue callback after the last one lands. The static
 * Open, IsOpen, SimulateReveal and Describe members all work through the current overlay instance.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Free card picker (JSON screen "free_cards"): N cards in a fixed row.
    // Clicking a card asks for the card behind it and spins the slot over to
    // its new face; clicking a revealed slot is inert. Once every card has
    // been revealed a "Click to continue" button fades in; clicking it (or
    // "continue") flies every card into the deck, staggered, then hands
    // control back.
    public class FreeCardsScreen : CardScreenBase
    {
        /// <summary>
        /// Null both when no overlay is current and when the current overlay is a different screen
        /// type, so every static helper treats either case as "not open".
        /// </summary>
        private static FreeCardsScreen Instance
        {
            get { return Current as FreeCardsScreen; }
        }

        public static FreeCardsScreen Open(string title, CardChoice[] cards, bool[] revealed,
            System.Func<int, CardChoice> revealFn, System.Action continueFn, System.Action onBack)
        {
            FreeCardsScreen s = OpenOverlay<FreeCardsScreen>("FreeCardsOverlay");
            // No overlay means nothing is built and callers get null.
            if (s == null) return null;
            s.reveal = revealFn;
            s.onContinue = continueFn;
            s.Build(title, cards, revealed, onBack);
            return s;
        }

        public static bool IsOpen { get { return Instance != null; } }

        private void Build(string title, CardChoice[] cards, bool[] revealed, System.Action onBack)
        {
            BuildChrome(title, 30f, RowBandHeight, FooterY, true);
            for (int i = 0; i < cards.Length; i++)
                slots.Add(new Slot { Index = i, Position = RowSlot(i, cards.Length, 1f), Choice = cards[i], Revealed = revealed != null && i < revealed.Length && revealed[i] });
            // With no back handler, going back simply closes the overlay.
            OnBack = onBack ?? Close;
            StartCoroutine(BuildAndSwipeInRoutine());
        }

        // Cards swipe in from the right, staggered one after another.
        private IEnumerator BuildAndSwipeInRoutine()
        {
            building = true;
            float started = Time.unscaledTime;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                BuildSlotCard(s);
                if (s.Rect != null)
                {
                    // Each card starts SwipeInDistance to the right of its slot and SwipeInOne
                    // moves it into place after its delay.
                    s.Rect.anchoredPosition = s.Position + new Vector2(SwipeInDistance, 0f);
                    if (s.Card != null) s.Card.SyncShadow();
                    // Targets a start of i*0.08 s after the loop began, minus time already spent
                    // across the one-frame yields; e.g. slot 3 with 0.10 s elapsed waits 0.14 s,
                    // and it never goes negative.
                    float delay = Mathf.Max(0f, i * 0.08f - (Time.unscaledTime - started));
                    StartCoroutine(SwipeInOne(s.Rect, s.Position, delay));
                }
                yield return null;
            }
            building = false;
            // Covers screens opened with every card already revealed, which get no reveal routine
            // to show the button.
            if (AllRevealed) ShowContinue();
        }

        // Builds the slot's 3D card; clicking it reveals the slot.
        private void BuildSlotCard(Slot slot)
        {
            // Copied into a local so the click lambda keeps this slot's index.
            int captured = slot.Index;
            Card3D card = Build3DCard(slot.Choice, transform, shadowLayer,
                768, () => Reveal(captured));
            // A slot without a card keeps no Rect, so swipe-in and fly-to-deck skip it, while
            // RevealRoutine still completes it without animation.
            if (card == null)
            {
                Log.Warn("Free cards: 3D card unavailable for slot " + slot.Index + ".");
                slot.Rect = null;
                slot.Card = null;
                return;
            }
            slot.Card = card;
            slot.Rect = card.GetComponent<RectTransform>();
            slot.Rect.anchoredPosition = slot.Position;
        }

        private bool AllRevealed
        {
            get
            {
                for (int i = 0; i < slots.Count; i++)
                    if (!slots[i].Revealed) return false;
                // An empty row counts as not all revealed, so zero cards never show the continue
                // button.
                return slots.Count > 0;
            }
        }

        // Click a slot: ask for the card behind it and spin the slot over to
        // the new face.
        private bool Reveal(int index)
        {
            if (picked || building || index < 0 || index >= slots.Count) return false;
            Slot s = slots[index];
            // A slot already revealed or mid-spin refuses further clicks. This includes the
            // rebuilt card, whose click handler points back here.
            if (s.Revealed || s.Revealing || reveal == null) return false;
            CardChoice choice = reveal(index);
            // A null choice leaves the slot and the counter untouched, so the slot can be clicked
            // again.
            if (choice == null) return false;
            s.Revealing = true;
            // Continue stays refused while this counter is above zero.
            revealing++;
            s.Choice = choice;
            if (s.Rect != null)
            {
                Button old = s.Rect.GetComponent<Button>();
                // Stops the face being replaced from taking further clicks while it spins away.
                if (old != null) old.interactable = false;
            }
            if (choice.OnPickStart != null) choice.OnPickStart();
            StartCoroutine(RevealRoutine(s));
            return true;
        }

        private IEnumerator RevealRoutine(Slot slot)
        {
            bool half = false;
            // The first half turns 0 to 180 degrees. The callback marks the moment the face is
            // hidden and can be swapped.
            if (slot.Card != null) slot.Card.Spin(0f, 180f, RevealSpinSec, () => half = true);
            else half = true;
            while (!half && slot.Card != null) yield return null;
            if (slot.Rect != null) Destroy(slot.Rect.gameObject);
            slot.Rect = null;
            slot.Card = null;
            // Rebuilds from slot.Choice, which Reveal already replaced, so the new card carries
            // the revealed face.
            BuildSlotCard(slot);
            bool done = false;
            if (slot.Card != null) slot.Card.Spin(180f, 360f, RevealSpinSec, () => done = true);
            else done = true;
            while (!done && slot.Card != null) yield return null;
            // Revealed is set only after the second half lands, so the button never appears while
            // the last card is still turning.
            slot.Revealed = true;
            slot.Revealing = false;
            revealing--;
            if (AllRevealed) ShowContinue();
        }

        public static bool SimulateReveal(int index)
        {
            FreeCardsScreen s = Instance;
            // Returns false when no free-cards screen is open; otherwise it passes through the
            // same checks as a click.
            return s != null && s.Reveal(index);
        }

        private readonly List<Slot> slots = new List<Slot>();

        private static readonly Vector2 ContinueHitSize = new Vector2(600f, 90f);
        private const float RevealSpinSec = 0.5f;
        private const string ContinueLabel = "Click to continue";
        private const float ContinueFontSize = 40f;
        private const float ContinueFadeSec = 0.3f;
        private const float FlyStaggerSec = 0.18f;

        private class Slot
        {
            public int Index;
            public Vector2 Position;
            public RectTransform Rect;
            public Card3D Card;
            public CardChoice Choice;
            public bool Revealed;
            public bool Revealing;
        }

        private System.Func<int, CardChoice> reveal;
        private System.Action onContinue;
        /// <summary>
        /// The number of RevealRoutine coroutines still running.
        /// </summary>
        private int revealing;

        private CanvasGroup continueGroup;
        private Button continueButton;
        private bool continueShown;

        private void ShowContinue()
        {
            // Both the build routine and each finished reveal call this, and the flag keeps it to
            // a single button.
            if (continueShown) return;
            continueShown = true;
            GameObject btnObj = new GameObject("ContinueButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(CanvasGroup));
            btnObj.transform.SetParent(transform, false);
            RectTransform rt = btnObj.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, FooterY);
            rt.sizeDelta = ContinueHitSize;
            Image img = btnObj.GetComponent<Image>();
            // The fully transparent image only provides a ContinueHitSize hit area; the label is
            // the only visible part.
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;
            continueButton = btnObj.GetComponent<Button>();
            continueButton.transition = Selectable.Transition.None;
            continueButton.onClick.AddListener(() => Continue());
            continueGroup = btnObj.GetComponent<CanvasGroup>();
            continueGroup.alpha = 0f;
            TMP_Text label = UiFactory.CreateText(btnObj.transform, "Label", ContinueLabel, ContinueFontSize, Vector2.zero, ContinueHitSize, TextAlignmentOptions.Center);
            label.raycastTarget = false;
            StartCoroutine(FadeGroup(continueGroup, 1f, ContinueFadeSec));
        }

        private static IEnumerator FadeGroup(CanvasGroup group, float target, float seconds)
        {
            // Fades from the current alpha. A destroyed group ends the loop early, and at 60 fps
            // the 0.3 s fade takes about 18 frames.
            float from = group != null ? group.alpha : 0f;
            float t = 0f;
            while (t < 1f && group != null)
            {
                t += Time.unscaledDeltaTime / seconds;
                group.alpha = Mathf.Lerp(from, target, Mathf.Clamp01(t));
                yield return null;
            }
        }

        private bool Continue()
        {
            // Setting picked straight away makes a second click or simulated continue return
            // false.
            if (picked || building || revealing > 0 || !AllRevealed) return false;
            picked = true;
            StartCoroutine(ContinueRoutine());
            return true;
        }

        // Every revealed card flies into the deck, staggered one after the
        // other; control is handed back once all have landed.
        private IEnumerator ContinueRoutine()
        {
            // The button vanishes at once instead of fading, and is disabled so it cannot fire
            // again.
            if (continueGroup != null) continueGroup.alpha = 0f;
            if (continueButton != null) continueButton.interactable = false;
            for (int i = 0; i < slots.Count; i++)
                FreezeView(slots[i].Rect != null ? slots[i].Rect.gameObject : null, slots[i].Card);
            ClearBackdropHover();
            int running = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Rect == null) continue;
                running++;
                // The delay uses the slot index, so slot 3 starts at 0.54 s, and skipped slots
                // without a card leave gaps in the stagger.
                StartCoroutine(FlyToDeckRoutine(slots[i].Rect, slots[i].Card, i * FlyStaggerSec, () => running--));
            }
            while (running > 0) yield return null;
            if (onContinue != null) onContinue();
        }

        protected override bool OnSimulateContinue()
        {
            return Continue();
        }

        public static System.Collections.Generic.Dictionary<string, object> Describe()
        {
            FreeCardsScreen s = Instance;
            // When no screen is open, the only key is "open" set to false.
            if (s == null) { System.Collections.Generic.Dictionary<string, object> d0 = new System.Collections.Generic.Dictionary<string, object>(); d0["open"] = (object)false; return d0; }
            System.Collections.Generic.List<bool> revealed = new System.Collections.Generic.List<bool>();
            foreach (Slot sl in s.slots) revealed.Add(sl.Revealed);
            System.Collections.Generic.Dictionary<string, object> d = new System.Collections.Generic.Dictionary<string, object>();
            d["open"] = (object)true;
            d["revealed"] = (object)revealed;
            d["revealing"] = (object)s.revealing;
            d["continueVisible"] = (object)s.continueShown;
            d["building"] = (object)s.building;
            d["picked"] = (object)s.picked;
            return d;
        }
    }
}
