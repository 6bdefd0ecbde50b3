/*
 * Provides the base for overlay screens that deal rows of 3D cards, with a static record of the
 * one screen that is up. OpenOverlay closes any current screen, creates the overlay and registers
 * the new one. The subclass then calls BuildChrome for the title, coin label, deck button,
 * optional backdrop and shadow layer, and builds cards through Build3DCard or Build3DItem, which
 * wire backdrop hover and apply the hidden state. DealRoutine builds the slots and staggers their
 * swipe-ins, while SwipeOutAll and FlyToDeckRoutine animate cards away; a landing bounces the deck
 * button. Every animation uses unscaled time, so it keeps running while Time.timeScale is zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The basis of the card screens: rows of 3D cards, an optional glyph backdrop
    /// behind the row, the coin label, the deck button and the refresh button.
    /// </summary>
    public abstract class CardScreenBase : OverlayScreen
    {
        /// <summary>The screen currently up, any browser type (one at a time).</summary>
        static CardScreenBase current;

        /// <summary>
        /// Layout values in overlay UI units: row height, centre-to-centre card spacing, footer
        /// height and the margin around the glyph backdrop.
        /// </summary>
        protected const float CardRowY = 30f;
        protected const float CardSpacing = 440f;
        protected const float FooterY = -330f;
        protected const float GlyphBackdropMargin = 20f;
        /// <summary>
        /// Swipe-ins start this far right of each slot's home.
        /// </summary>
        protected const float SwipeInDistance = 1300f;
        protected const float SwipeInSec = 0.32f;
        protected const float SwipeOutSec = 0.28f;
        protected const float SwipeStaggerSec = 0.08f;
        protected const float FlyToDeckSec = 0.5f;
        protected const float FlyToDeckScale = 0.08f;
        /// <summary>
        /// Extra distance past the overlay height, so swiped-out cards fully leave the view.
        /// </summary>
        protected const float SwipeOutOvershoot = 300f;

        /// <summary>
        /// While true, Update skips the base update, the default deck button ignores clicks and
        /// running swipe-ins stop where they are.
        /// </summary>
        protected bool inputLocked;

        /// <summary>Shared deal guard: a swipe-in is underway.</summary>
        protected bool building;

        /// <summary>The deck button's rect, when one was built.</summary>
        public RectTransform DeckButtonRect { get; private set; }

        /// <summary>
        /// Null when no backdrop was requested or 3D cards are unavailable, so every use checks for
        /// null first.
        /// </summary>
        protected GlyphBackdrop backdrop;

        /// <summary>
        /// Built last in BuildChrome, so it comes after the title, coin label, deck button and
        /// backdrop in sibling order.
        /// </summary>
        protected RectTransform shadowLayer;

        /// <summary>The screen's coin balance.</summary>
        protected CoinLabel coinLabel;

        /// <summary>What REFRESH costs and what one press does; null on screens without the shop.</summary>
        protected RefreshDescriptor refresh;
        /// <summary>The refresh counter button, when <see cref="BuildRefreshButton"/> made one.</summary>
        protected Button refreshButton;

        /// <summary>Side margins beside the deal row.</summary>
        protected const float RowSideMargin = 60f;

        /// <summary>The row never shrinks below this scale.</summary>
        protected const float MinRowScale = 0.5f;
        /// <summary>Card width used when the card prefab's bounds are unknown.</summary>
        const float FallbackCardWidth = 400f;

        const float TitleFontSize = 54f;
        /// <summary>
        /// Set by ApplyHidden and read by AdoptView, so views built while the screen is hidden
        /// start hidden too.
        /// </summary>
        bool hidden;

        /// <summary>The screen's current card set, for in-place tally refresh.</summary>
        public Func<CardChoice[]> CurrentCards;

        /// <summary>
        /// Offset of the deck button's top-left corner from the overlay's top-left anchor.
        /// BuildDeckButton turns it into the bounce holder's centre.
        /// </summary>
        protected static readonly Vector2 DeckButtonPosition = new Vector2(40f, -30f);
        /// <summary>
        /// Holder that scales for the bounce. The stored coroutine lets a new landing restart the
        /// bounce instead of stacking two.
        /// </summary>
        RectTransform deckBounce;
        Coroutine deckBounceRoutine;
        /// <summary>peak scale / seconds of the landed deck-button bounce</summary>
        protected const float DeckBounceScale = 1.25f;
        protected const float DeckBounceSec = 0.28f;

        /// <summary>
        /// The card's visible UI height plus 6% and 40 units of padding.
        /// </summary>
        protected static float RowBandHeight { get { return PreviewRig.VisibleUiHeight * 1.06f + 40f; } }

        static readonly Vector2 TitleSize = new Vector2(1400f, 70f);

        /// <summary>Position of slot <paramref name="i"/> of <paramref name="count"/> in the card row.</summary>
        protected static Vector2 RowSlot(int i, int count, float scale = 1f)
        {
            // Example: count 3 at scale 1 gives a spacing of 440 and x values -440, 0 and 440,
            // centred on zero.
            float spacing = CardSpacing * scale;
            return new Vector2(-spacing * (count - 1) / 2f + spacing * i, CardRowY);
        }

        /// <summary>How far the row shrinks so that <paramref name="count"/> cards fit the screen width.</summary>
        protected float RowScaleFor(int count)
        {
            // A single card is never shrunk.
            if (count <= 1) return 1f;
            var rect = transform as RectTransform;
            // Falls back to the reference resolution width when the rect has no size yet, for
            // example before layout has run.
            var width = rect != null && rect.rect.width > 0f ? rect.rect.width : UiFactory.ReferenceResolution.x;
            var card = Card3D.PrefabBoundsSize;
            // Derives card width from the visible height and the prefab's width-to-height ratio.
            float cardWidth = card.y > 0f
                ? PreviewRig.VisibleUiHeight * (card.x / card.y)
                : FallbackCardWidth;
            // Example: width 1920, 5 cards, card width 300. Span = 440·4 + 318 = 2078, and (1920 −
            // 120) / 2078 ≈ 0.866. The result is clamped to between 0.5 and 1.
            float span = CardSpacing * (count - 1) + cardWidth * 1.06f;
            return Mathf.Clamp((width - RowSideMargin * 2f) / span, MinRowScale, 1f);
        }

        protected static T OpenOverlay<T>(string overlayName) where T : CardScreenBase
        {
            // Closing first keeps to one screen at a time. current is set only after the component
            // exists.
            CloseIfOpen();
            var root = UiFactory.CreateOverlay(overlayName);
            // When the overlay cannot be created, null is returned and no screen is registered.
            if (root == null) return null;
            var screen = root.AddComponent<T>();
            current = screen;
            return screen;
        }

        /// <summary>The screen currently up (null when none).</summary>
        public static CardScreenBase Current { get { return current; } }

        /// <summary>Whether any browse screen is up.</summary>
        public static bool AnyOpen { get { return current != null; } }

        /// <summary>Close the current browse screen (no-op when none is up).</summary>
        public static void CloseIfOpen()
        {
            if (current != null) current.Close();
        }

        /// <summary>Hide or restore every 3D card view in the current screen.</summary>
        public static bool SetHidden(bool hidden)
        {
            // Returns false when no screen is up, so the caller knows nothing was hidden.
            if (current == null) return false;
            current.ApplyHidden(hidden);
            return true;
        }

        public static Transform HiddenRoot => current != null && current.hidden ? current.transform : null;

        /// <summary>
        /// A CanvasGroup is added the first time it is needed. Alpha 0 with raycasts and
        /// interaction off hides the 2D UI and blocks clicks, and SetRendering switches off the 3D
        /// card views.
        /// </summary>
        void ApplyHidden(bool on)
        {
            hidden = on;
            var shown = GetComponent<CanvasGroup>();
            if (shown == null) shown = gameObject.AddComponent<CanvasGroup>();
            shown.alpha = on ? 0f : 1f;
            shown.blocksRaycasts = !on;
            shown.interactable = !on;
            foreach (var view in ViewsInScreen()) view.SetRendering(!on);
        }

        /// <summary>Every card view owned by this screen.</summary>
        protected IEnumerable<ICardView> ViewsInScreen()
        {
            // Inactive children are included, so cards that are currently off are switched as
            // well.
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true))
                if (mb is ICardView view) yield return view;
        }

        /// <summary>World changed under the open screen — refresh every bound value
        /// from current state (coin balance and shop can change mid-screen).</summary>
        public static void NotifySessionChanged()
        {
            if (current == null) return;
            // Exceptions are logged rather than thrown, so the caller's state change carries on.
            try { current.OnSessionChanged(); }
            catch (Exception e) { Log.Warn("Card screen session refresh failed: " + e); }
        }

        /// <summary>Default: the coin label, the refresh button's dimming and the dealt cards' tallies.</summary>
        protected virtual void OnSessionChanged()
        {
            var session = RoguelikeState.Current;
            if (coinLabel != null && session != null) coinLabel.SetMoney(session.Money);
            // The refresh button is dimmed whenever the descriptor's predicate says no refresh is
            // possible now.
            if (refreshButton != null && refresh != null && refresh.CanRefreshNow != null)
                MenuButtons.SetMenuButtonDimmed(refreshButton, !refresh.CanRefreshNow());
            if (CurrentCards == null) return;
            var set = CurrentCards();
            var views = DealtCards();
            if (set == null || views == null) return;
            // tallies refresh in place
            for (int i = 0; i < views.Count && i < set.Length; i++)
                if (views[i] != null && set[i] != null) views[i].UpdateCounters(set[i]);
        }

        /// <summary>The dealt views, when the screen keeps them (for in-place tally refresh).</summary>
        protected virtual IList<Card3D> DealtCards() { return null; }

        /// <summary>
        /// Read when the button is clicked, not when it is built, so lock changes take effect at
        /// once.
        /// </summary>
        protected virtual bool DeckButtonEnabled { get { return !inputLocked; } }

        protected void BuildChrome(string title, float bandCenterY, float bandHeight,
                                   float footerY, bool withBackdrop, float bandWidth = 0f)
        {
            float bandTop = bandCenterY + bandHeight * 0.5f;
            float bandBottom = bandCenterY - bandHeight * 0.5f;
            // Mirrors the gap below the band above it. Example: centre 30, height 500 gives a top
            // of 280 and a bottom of −220; with the footer at −330 the gap is 110, so the title
            // sits at 390.
            float titleY = bandTop + (bandBottom - footerY);
            UiFactory.CreateText(transform, "Title", title,
                TitleFontSize, new Vector2(0f, titleY), TitleSize, TextAlignmentOptions.Center);

            // Shows 0 coins when no session exists.
            coinLabel = CoinLabel.Create(transform, RoguelikeState.Current != null
                                         ? RoguelikeState.Current.Money : 0);
            BuildDeckButton();
            backdrop = withBackdrop && Card3D.Available
                ? GlyphBackdrop.Create(transform, bandCenterY, bandHeight, bandWidth, 40f) : null;
            shadowLayer = CreateLayer("ShadowLayer");
        }

        /// <summary>The deck entry: a menu button inside a bounce holder that opens the card browser.</summary>
        void BuildDeckButton()
        {
            var button = MenuButtons.CloneMenuButton(transform, "DeckButton", "DECK",
                () => { if (DeckButtonEnabled) CardBrowserScreen.Open(); }, DeckButtonPosition);
            // Without a button, DeckButtonRect and deckBounce stay null: fly-to-deck targets zero
            // and the bounce is skipped.
            if (button == null) return;
            MenuButtons.FitButtonToLabel(button, 56f, 0f, 96f);
            var rt = button.GetComponent<RectTransform>();
            var d = rt.sizeDelta;
            var bounce = new GameObject("DeckButtonBounce").AddComponent<RectTransform>();
            bounce.SetParent(transform, false);
            bounce.anchorMin = bounce.anchorMax = new Vector2(0f, 1f);
            bounce.pivot = new Vector2(0.5f, 0.5f);
            bounce.sizeDelta = d;
            // The holder is anchored top-left with a centre pivot and sized like the button.
            // Offsetting it by half its size keeps the button's top-left corner at
            // DeckButtonPosition; for a 200×80 button it sits at (140, −70). Scaling it then
            // bounces around the button's centre.
            bounce.anchoredPosition = DeckButtonPosition + new Vector2(d.x, -d.y) * 0.5f;
            rt.SetParent(bounce, false);
            // The button is centred inside the holder, so it scales with the holder.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            DeckButtonRect = rt;
            deckBounce = bounce;
        }

        /// <summary>Hover sound plus one bounce of the DECK button, scaling out to
        /// <see cref="DeckBounceScale"/> and back.</summary>
        protected void OnCardLanded()
        {
            // The sound plays even when there is no deck button to bounce.
            PreviewRig.PlayHoverSound();
            if (deckBounce == null) return;
            if (deckBounceRoutine != null) StopCoroutine(deckBounceRoutine);
            deckBounceRoutine = StartCoroutine(DeckBounceRoutine());
        }

        IEnumerator DeckBounceRoutine()
        {
            float t = 0f;
            while (t < 1f && deckBounce != null)
            {
                t += Time.unscaledDeltaTime / DeckBounceSec;
                // The sine over 0..π rises and falls once. Scale is 1 at the start, 1.25 at t =
                // 0.5 and back to 1 at the end.
                float s = 1f + (DeckBounceScale - 1f) * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                deckBounce.localScale = Vector3.one * s;
                yield return null;
            }
            // Snaps to exactly 1 once the loop ends.
            if (deckBounce != null) deckBounce.localScale = Vector3.one;
            deckBounceRoutine = null;
        }

        protected RectTransform CreateLayer(string layerName)
        {
            var go = new GameObject(layerName, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rect = go.GetComponent<RectTransform>();
            // A child stretched over the whole overlay.
            UiFactory.Stretch(rect);
            return rect;
        }

        /// <summary>REFRESH caption: the price, or the count of free refreshes.</summary>
        protected static string RefreshLabel(int cost, int free)
        {
            // While free refreshes remain, the caption shows their count instead of a price, and
            // the coin icon is hidden to match.
            return free <= 0
                ? "REFRESH  " + CoinHud.SpendAmount("-" + cost)
                : "REFRESH  x" + free;
        }

        /// <summary>Shop reroll button on the descriptor's cost, at height <paramref name="y"/>.</summary>
        protected void BuildRefreshButton(float y, UnityEngine.Events.UnityAction onClick)
        {
            // Screens without a refresh descriptor get no button.
            if (refresh == null) return;
            refreshButton = MenuButtons.CloneMenuButtonWithCoin(transform, "RefreshButton",
                RefreshLabel(refresh.Cost, refresh.Free), onClick, new Vector2(0f, y));
            MenuButtons.SetCoinVisible(refreshButton, refresh.Free <= 0);
            if (refreshButton != null && !refresh.Enabled)
                MenuButtons.SetMenuButtonDimmed(refreshButton, true);
        }

        /// <summary>Relabel, dim and lay out the refresh button beside <paramref name="partner"/>.</summary>
        protected void UpdateRefreshButton(int cost, int free, bool enabled, Button partner, float y)
        {
            if (refreshButton == null) return;
            MenuButtons.RelabelCoinButton(refreshButton, RefreshLabel(cost, free));
            MenuButtons.SetCoinVisible(refreshButton, free <= 0);
            MenuButtons.SetMenuButtonDimmed(refreshButton, !enabled);
            // The refresh button and partner are laid out together at height y after each relabel,
            // since the label width can change.
            UiFactory.LayoutPair(refreshButton, partner, y);
        }

        /// <summary>One 3D card face, built through CardViewFactory; <paramref name="shadowParent"/>
        /// is the layer this card mounts its shadow in.</summary>
        protected Card3D Build3DCard(CardChoice choice, Transform parent,
                                     RectTransform shadowParent, int rtHeight,
                                     UnityEngine.Events.UnityAction onClick, bool tintable = false)
        {
            var card = CardViewFactory.BuildCard(choice, parent, shadowParent, rtHeight, 4, onClick, tintable);
            if (card != null) AdoptView(card);
            return card;
        }

        /// <summary>The item's face, built through the same factory as the cards.</summary>
        protected ItemView3D Build3DItem(ItemChoice choice, Transform parent,
                                         RectTransform shadowParent, int rtHeight,
                                         UnityEngine.Events.UnityAction onClick)
        {
            var view = CardViewFactory.BuildItem(choice, parent, shadowParent, rtHeight, 4, onClick, false);
            if (view != null) AdoptView(view);
            return view;
        }

        /// <summary>
        /// Every newly built view joins the backdrop hover and takes on the screen's current hidden
        /// state.
        /// </summary>
        void AdoptView(ICardView view)
        {
            WireBackdropHover(view);
            if (hidden) view.SetRendering(false);
        }

        /// <summary>Hover the card: its faction emblem and milestone tint show on the
        /// backdrop; hover off and the backdrop is cleared.</summary>
        protected void WireBackdropHover(ICardView view)
        {
            var v = view;
            view.HoverChanged += on =>
            {
                if (backdrop == null) return;
                if (on)
                {
                    backdrop.SetIcon(v.FactionSprite);
                    // Only milestone cards tint the backdrop; null clears the tint.
                    backdrop.SetTint(v.IsMilestone ? v.MilestoneTint : (Color?)null);
                }
                else
                {
                    backdrop.ClearIcon();
                    backdrop.SetTint(null);
                }
            };
        }

        /// <summary>
        /// Hands the view to an animation and turns off hover, labels and milestone hover, then
        /// disables its button so clicks during the exit do nothing.
        /// </summary>
        static void FreezeView(GameObject buttonHost, ICardView view)
        {
            if (view != null)
            {
                view.AnimationOwned = true;
                view.SimulateHover(false);
                view.SetLabelsShown(false);
                view.SetMilestoneHover(false);
            }
            if (buttonHost == null) return;
            // Inactive buttons are included, so a button that is currently hidden is disabled too.
            var button = buttonHost.GetComponentInChildren<Button>(true);
            if (button != null) button.interactable = false;
        }

        protected void ClearBackdropHover()
        {
            if (backdrop == null) return;
            backdrop.ClearIcon();
            backdrop.SetTint(null);
        }

        /// <summary>The whole row goes cold at once.</summary>
        protected void FreezeAll(IEnumerable<CardSlot> slots)
        {
            foreach (var slot in slots) FreezeSlot(slot);
            // Clearing the backdrop afterwards drops any emblem or tint left by a hover that froze
            // mid-way.
            ClearBackdropHover();
        }

        protected static void FreezeSlot(CardSlot slot)
        {
            FreezeView(ButtonHost(slot), slot.View);
        }

        static GameObject ButtonHost(CardSlot slot)
        {
            // The view's own object hosts the button when the view is a component; otherwise the
            // mover's object is searched.
            if (slot.View is MonoBehaviour component) return component.gameObject;
            return slot.Mover == null ? null : slot.Mover.gameObject;
        }

        /// <summary>Builds each slot, parks its mover SwipeInDistance to the right, syncs
        /// the shadow, then staggers the swipes in.</summary>
        protected IEnumerator DealRoutine<TSlot>(IList<TSlot> slots, Action<TSlot> build,
            Action dealt = null) where TSlot : CardSlot
        {
            // building stays true for the whole loop, and the dealt callback runs only after every
            // slot is built.
            building = true;
            float started = Time.unscaledTime;
            int n = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                build(slot);
                if (slot.Mover != null)
                {
                    // Parks the card SwipeInDistance right of its home before it is first shown.
                    slot.Mover.anchoredPosition = slot.Home + new Vector2(SwipeInDistance, 0f);
                    // Resyncs the shadow after the move so it matches the parked position.
                    if (slot.View != null) slot.View.SyncShadow();
                    // Time already spent building is subtracted, since the loop waits a frame per
                    // slot. Example: the third moving card wants 0.16 s; if 0.05 s has passed, its
                    // delay is 0.11 s, never below 0.
                    float delay = Mathf.Max(0f, n++ * SwipeStaggerSec - (Time.unscaledTime - started));
                    StartCoroutine(SwipeInOne(slot.Mover, slot.Home, delay));
                }
                // Builds one slot per frame.
                yield return null;
            }
            building = false;
            if (dealt != null) dealt();
        }

        /// <summary>Swipes every slot but <paramref name="except"/> up off the screen, staggered; returns how many.</summary>
        protected int SwipeOutAll(IEnumerable<CardSlot> slots, Action oneDone, CardSlot except = null)
        {
            // The target y lies a full overlay height plus SwipeOutOvershoot past zero, so cards
            // clear the overlay wherever they start.
            float up = -OverlayHeight() - SwipeOutOvershoot;
            int n = 0;
            foreach (var slot in slots)
                if (slot != except && slot.Mover != null)
                    StartCoroutine(SwipeOutRoutine(slot.Mover, up, n++ * SwipeStaggerSec, oneDone));
            return n;
        }

        /// <summary>One swipe-out animation: after its delay, ease the mover to <paramref name="targetY"/>.</summary>
        protected IEnumerator SwipeOutRoutine(RectTransform rect, float targetY, float delay,
                                              Action done)
        {
            yield return Delay(delay);
            Vector2 from = rect != null ? rect.anchoredPosition : Vector2.zero;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                t += Time.unscaledDeltaTime / SwipeOutSec;
                float k = Ease.In(Mathf.Clamp01(t));
                // Only y moves, with an ease-in, so cards leave in their own columns.
                rect.anchoredPosition = new Vector2(from.x, Mathf.Lerp(from.y, targetY, k));
                yield return null;
            }
            // done still runs if the rect was destroyed mid-way, so a counter waiting on it still
            // completes.
            if (done != null) done();
        }

        /// <summary>One card slides into its slot; aborts once input is locked.</summary>
        protected IEnumerator SwipeInOne(RectTransform rect, Vector2 slot, float delay)
        {
            yield return null;
            yield return Delay(delay);
            Vector2 from = rect != null ? rect.anchoredPosition : Vector2.zero;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                // Stops where the card is when input locks, without snapping, so a following exit
                // animation starts from that position.
                if (inputLocked) yield break;
                t += Time.unscaledDeltaTime / SwipeInSec;
                rect.anchoredPosition = Vector2.Lerp(from, slot, Ease.Out(Mathf.Clamp01(t)));
                yield return null;
            }
            // Snaps exactly to the slot, since the last eased step may fall short of it.
            if (rect != null && !inputLocked) rect.anchoredPosition = slot;
        }

        /// <summary>The card's mover eases to the deck button across <see cref="FlyToDeckSec"/>
        /// while shrinking toward <see cref="FlyToDeckScale"/>; the card is hidden on landing
        /// and the deck button bounces.</summary>
        protected IEnumerator FlyToDeckRoutine(RectTransform mover, ICardView view,
                                               float delay, Action done)
        {
            yield return Delay(delay);
            // A missing mover still calls done, so anything waiting on the count still finishes.
            if (mover == null) { if (done != null) done(); yield break; }
            Vector2 from = mover.anchoredPosition;
            Vector3 fromScale = mover.localScale;
            // The target is computed once, in the mover's parent space. If the deck button moves
            // during the flight, the card does not follow.
            Vector2 target = DeckTargetPositionIn(mover.parent as RectTransform);
            float t = 0f;
            while (t < 1f && mover != null)
            {
                t += Time.unscaledDeltaTime / FlyToDeckSec;
                float k = Ease.InOut(Mathf.Clamp01(t));
                mover.anchoredPosition = Vector2.Lerp(from, target, k);
                mover.localScale = Vector3.Lerp(fromScale, Vector3.one * FlyToDeckScale, k);
                yield return null;
            }
            // Hides the view together with its shadow; with no view, the mover is deactivated
            // instead.
            if (view != null) view.HideWithShadow();
            else if (mover != null) mover.gameObject.SetActive(false);
            OnCardLanded();
            // done waits for the length of the bounce, so the next step starts after the deck
            // button settles.
            yield return Delay(DeckBounceSec);
            if (done != null) done();
        }

        /// <summary>The deck button's centre in <paramref name="space"/> (null: this screen's space).</summary>
        protected Vector2 DeckTargetPositionIn(RectTransform space)
        {
            if (space == null) space = transform as RectTransform;
            if (DeckButtonRect == null || space == null) return Vector2.zero;
            // The button rect's centre in world space, converted into the requested space.
            var world = DeckButtonRect.TransformPoint(DeckButtonRect.rect.center);
            var local = space.InverseTransformPoint(world);
            return new Vector2(local.x, local.y);
        }

        protected float OverlayHeight()
        {
            var rect = transform as RectTransform;
            float height = rect != null ? rect.rect.height : 0f;
            // Uses Screen.height when the overlay rect has no real height yet (1 unit or less).
            return height > 1f ? height : Screen.height;
        }

        protected static IEnumerator Delay(float seconds)
        {
            // Zero or negative seconds yields no frames at all.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime) yield return null;
        }

        protected override void Update()
        {
            // While locked or hidden, the base overlay update is skipped entirely.
            if (inputLocked || hidden) return;
            base.Update();
        }

        protected override void OnDestroyOverlay()
        {
            // Clears the record only if it still points here, so a screen opened since then stays
            // registered.
            if (current == this) current = null;
        }

        protected class CardSlot
        {
            /// <summary>
            /// Home is the slot's row position; Mover is the rect that the swipe and fly animations
            /// move.
            /// </summary>
            public int Index;
            public RectTransform Mover;
            public Vector2 Home;
            public ICardView View;
        }
    }

    /// <summary>
    /// Each screen type passes itself as T. Instance is null whenever a screen of another type is
    /// up.
    /// </summary>
    public abstract class CardScreenBase<T> : CardScreenBase where T : CardScreenBase<T>
    {
        /// <summary>The open instance, or null.</summary>
        protected static T Instance
        {
            get { return Current as T; }
        }

        /// <summary>Whether this specific screen is up.</summary>
        public static bool IsOpen
        {
            get { return Instance != null; }
        }

        /// <summary>The shared opening shape: close whatever is up, build, stamp the
        /// back action (defaulting to close).</summary>
        protected static T OpenScreen(string overlayName, Action onBack)
        {
            var screen = OpenOverlay<T>(overlayName);
            // A null onBack falls back to closing this screen.
            if (screen != null) screen.OnBack = onBack ?? screen.Close;
            return screen;
        }
    }
}
