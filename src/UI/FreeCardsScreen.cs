/*
 * Runs a modal screen for granted free cards: one 3D card per slot is dealt face down, each click
 * asks the caller's reveal function for the card's actual choice, and the card is flipped by two
 * half spins with the card rebuilt in between. A shared revealing counter, together with the base
 * class's inputLocked and building flags, keeps reveals and the continue step from overlapping.
 * Once every slot is revealed, a "Click to continue" button fades in; clicking it flies all cards
 * to the deck with a stagger and then calls the continue callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Modal choice screen for granted free cards: a row of the actual 3D cards (back up, drawn by the app's
    // card meshes), revealed one at a time by clicking; a "Click to continue" label appears once all have
    // been seen and flies every card to the deck. Blocks input while open.
    public class FreeCardsScreen : CardScreenBase<FreeCardsScreen>
    {
        private const float RevealSpinSec = 0.5f;
        private const string ContinueLabel = "Click to continue";
        private const float ContinueFontSize = 40f;
        private const float ContinueFadeSec = 0.3f;
        private static readonly Vector2 ContinueHitSize = new Vector2(600f, 90f);
        private const float FlyStaggerSec = 0.18f;

        /// <summary>
        /// Per-card state: Revealed marks a finished flip, and Revealing is true only while a flip
        /// is running.
        /// </summary>
        private class Slot : CardScreenBase.CardSlot
        {
            public CardChoice Choice;
            public bool Revealed;
            public bool Revealing;

            public Card3D Card { get { return View as Card3D; } }
        }

        private readonly List<Slot> slots = new List<Slot>();
        private Func<int, CardChoice> reveal;
        private Action onContinue;
        /// <summary>
        /// Number of flips still in progress; Continue refuses while it is above zero.
        /// </summary>
        private int revealing;
        private CanvasGroup continueGroup;
        private Button continueButton;
        private bool continueShown;
        private bool missingCardWarned;

        public static FreeCardsScreen Open(string title, CardChoice[] cards, bool[] revealed,
            Func<int, CardChoice> revealFn, Action continueFn, Action onBack)
        {
            // A null screen from the base class is passed straight back to the caller.
            FreeCardsScreen screen = OpenScreen("FreeCardsOverlay", onBack);
            if (screen == null) return null;
            screen.reveal = revealFn;
            screen.onContinue = continueFn;
            screen.Build(title, cards, revealed);
            return screen;
        }

        private void Build(string title, CardChoice[] cards, bool[] revealed)
        {
            BuildChrome(title, 30f, CardScreenBase.RowBandHeight, FooterY, true);
            for (int i = 0; i < cards.Length; i++)
            {
                slots.Add(new Slot
                {
                    Index = i,
                    Home = CardScreenBase.RowSlot(i, cards.Length, 1f),
                    Choice = cards[i],
                    Revealed = revealed != null && i < revealed.Length && revealed[i],
                });
            }
            StartCoroutine(DealRoutine(slots, BuildSlotCard, () => { if (AllRevealed) ShowContinue(); }));
        }

        // Each card is its own 3D card; clicking it reveals the front.
        private void BuildSlotCard(Slot slot)
        {
            // The index is copied into a local so the click callback reveals this slot.
            int captured = slot.Index;
            Card3D card = Build3DCard(slot.Choice, transform, shadowLayer, 768, () => Reveal(captured));
            if (card == null)
            {
                // The warning is logged once per screen; the slot is left without a view, so later
                // steps skip it.
                if (!missingCardWarned)
                {
                    missingCardWarned = true;
                    Log.Warn("Free cards: could not build a 3D card for slot " + slot.Index + "; reinstall the mod if this repeats.");
                }
                slot.Mover = null;
                slot.View = null;
                return;
            }
            slot.View = card;
            slot.Mover = card.GetComponent<RectTransform>();
            slot.Mover.anchoredPosition = slot.Home;
        }

        private bool AllRevealed
        {
            get
            {
                for (int i = 0; i < slots.Count; i++)
                    if (!slots[i].Revealed) return false;
                // An empty screen never counts as all revealed, so zero cards never shows
                // Continue.
                return slots.Count > 0;
            }
        }

        private bool Reveal(int index)
        {
            if (inputLocked || building || index < 0 || index >= slots.Count) return false;
            Slot slot = slots[index];
            if (slot.Revealed || slot.Revealing || reveal == null) return false;
            // The caller decides the actual card at click time; a null result leaves the slot
            // untouched and clickable.
            CardChoice chosen = reveal(index);
            if (chosen == null) return false;
            slot.Revealing = true;
            revealing++;
            slot.Choice = chosen;
            if (slot.Mover != null)
            {
                Button button = slot.Mover.GetComponent<Button>();
                // Disabling the button at once stops a second click from starting another flip.
                if (button != null) button.interactable = false;
            }
            if (chosen.OnPickStart != null) chosen.OnPickStart();
            StartCoroutine(RevealRoutine(slot));
            return true;
        }

        // Flip to the edge, swap the card's content while turned away, then spin back around to the new face.
        private IEnumerator RevealRoutine(Slot slot)
        {
            bool half = false;
            if (slot.Card != null) slot.Card.Spin(0f, 180f, RevealSpinSec, () => { half = true; });
            else half = true;
            while (!half && slot.Card != null) yield return null;

            if (slot.Mover != null) Destroy(slot.Mover.gameObject);
            slot.Mover = null;
            slot.View = null;
            // The card is rebuilt from the new Choice while it faces away, then spun from 180 to
            // 360 degrees.
            BuildSlotCard(slot);

            bool done = false;
            if (slot.Card != null) slot.Card.Spin(180f, 360f, RevealSpinSec, () => { done = true; });
            else done = true;
            while (!done && slot.Card != null) yield return null;

            // The counter is only lowered once the second half finishes, so Continue stays blocked
            // for the whole flip.
            slot.Revealed = true;
            slot.Revealing = false;
            revealing--;
            if (AllRevealed) ShowContinue();
        }

        protected override IList<Card3D> DealtCards()
        {
            List<Card3D> cards = new List<Card3D>();
            // Only settled, revealed cards are listed; other slots get null, so the list keeps one
            // entry per slot index.
            foreach (Slot slot in slots) cards.Add(slot.Revealed && !slot.Revealing ? slot.Card : null);
            return cards;
        }

        private void ShowContinue()
        {
            // Both the deal callback and the last reveal can call this; the flag keeps the button
            // from being created twice.
            if (continueShown) return;
            continueShown = true;
            continueButton = UiFactory.CreateTextButton(transform, "ContinueButton", ContinueLabel, ContinueFontSize,
                new Vector2(0.5f, 0.5f), new Vector2(0f, FooterY), ContinueHitSize, () => Continue(), false);
            continueGroup = continueButton.gameObject.AddComponent<CanvasGroup>();
            continueGroup.alpha = 0f;
            StartCoroutine(FadeGroup(continueGroup, 1f, ContinueFadeSec));
        }

        private static IEnumerator FadeGroup(CanvasGroup group, float target, float seconds)
        {
            float from = group != null ? group.alpha : 0f;
            float t = 0f;
            // The fade stops early if the group is destroyed; with 0.3 s, t reaches 1 after 0.3 s
            // of unscaled time.
            while (t < 1f && group != null)
            {
                t += Time.unscaledDeltaTime / seconds;
                group.alpha = Mathf.Lerp(from, target, Mathf.Clamp01(t));
                yield return null;
            }
        }

        private bool Continue()
        {
            // Continue is refused while building, during any flip, or before every card is
            // revealed; setting inputLocked then blocks any further clicks.
            if (inputLocked || building || revealing > 0 || !AllRevealed) return false;
            inputLocked = true;
            StartCoroutine(ContinueRoutine());
            return true;
        }

        private IEnumerator ContinueRoutine()
        {
            if (continueGroup != null) continueGroup.alpha = 0f;
            if (continueButton != null) continueButton.interactable = false;
            FreezeAll(slots);
            int running = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Mover == null) continue;
                running++;
                // Each card leaves i * 0.18 s after the first, so the third card starts at 0.36 s;
                // slots without a card are skipped and not counted.
                StartCoroutine(FlyToDeckRoutine(slots[i].Mover, slots[i].View, i * FlyStaggerSec, () => running--));
            }
            while (running > 0) yield return null;
            // The continue callback runs only after every flight has reported back.
            if (onContinue != null) onContinue();
        }
    }
}
