using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Shared skeleton for the single-screen overlays (reward, item reward, shop). It builds the title,
    // the coin label, the deck button, an optional backdrop plate behind the centred card rows, and a
    // left/right footer pair.
    // Card construction, hover, backdrop colouring, swipe animations and the "fly to deck" to the deck
    // button all live here. The screens only declare their choices, a refresh descriptor and a footer.
    public abstract class CardScreenBase : OverlayScreen
    {
        private static CardScreenBase current;

        // Card centres sit in overlay units (centre origin). RowScaleFor shrinks the spacing so a row
        // fits the screen width.
        protected const float CardRowY = 30f;
        protected const float CardSpacing = 440f;

        // Footer pair anchors and its gap.
        protected const float FooterY = -330f;
        protected const float FooterButtonGap = 20f;

        protected const float GlyphBackdropMargin = 20f;

        // Swipe timings (unscaled seconds; the whole flow runs in unscaled screen space).
        protected const float SwipeInDistance = 1300f; // off-screen enter offset
        protected const float SwipeInSec = 0.32f;
        protected const float SwipeOutSec = 0.28f;
        protected const float SwipeStaggerSec = 0.08f;
        protected const float FlyToDeckSec = 0.5f;
        protected const float FlyToDeckScale = 0.08f;
        protected const float SwipeOutOvershoot = 300f; // overlay units past the screen edge

        protected bool picked;

        protected bool building;

        // Backdrop plate behind the cards; null when the screen has none.
        protected GlyphBackdrop backdrop;

        // Layer for the card shadows, created after the backdrop.
        protected RectTransform shadowLayer;
        protected CoinLabel coinLabel;
        public RectTransform DeckButtonRect { get; private set; }

        protected const float RowSideMargin = 60f;
        protected const float MinRowScale = 0.5f;

        // Bounce of the deck button when a picked card lands on it.
        private RectTransform deckBounce;
        private Coroutine deckBounceRoutine;
        protected const float DeckBounceScale = 1.25f;
        protected const float DeckBounceSec = 0.28f;

        // Deck button top-left position, relative to the overlay's top-left corner.
        protected static readonly Vector2 DeckButtonPosition = new Vector2(40f, -30f);

        // Backdrop band height, derived from the visible height of a 3D card.
        protected static float RowBandHeight
        {
            get { return Card3D.VisibleUiHeight * 1.06f + 40f; }
        }

        // Card centre for slot i of count, with the spacing scaled by scale.
        protected static Vector2 RowSlot(int i, int count, float scale = 1f)
        {
            float spacing = CardSpacing * scale;
            return new Vector2(-spacing * (count - 1) / 2f + spacing * i, CardRowY);
        }

        // Largest uniform scale (<= 1) at which a row of count cards fits the screen width with
        // RowSideMargin on either side; never below MinRowScale.
        protected float RowScaleFor(int count)
        {
            if (count <= 1) return 1f;
            RectTransform rt = transform as RectTransform;
            float w = rt != null && rt.rect.width > 0f ? rt.rect.width : 1920f;
            // The card width comes from the 3D prefab's own proportions.
            Vector3 s = Card3D.PrefabBoundsSize;
            float pw = s.y > 0f ? Card3D.VisibleUiHeight * (s.x / s.y) : 400f;
            float rowW = CardSpacing * (count - 1) + pw * 1.06f;
            return Mathf.Clamp((w - RowSideMargin * 2f) / rowW, MinRowScale, 1f);
        }

        // Creates a screen on its own overlay canvas, evicting whatever screen is open first.
        protected static T OpenOverlay<T>(string overlayName) where T : CardScreenBase
        {
            CloseIfOpen();
            GameObject go = UiFactory.CreateOverlay(overlayName);
            if (go == null)
            {
                return null;
            }
            T screen = go.AddComponent<T>();
            current = screen;
            Log.Debug("Lighting: " + LightingProbe.Fingerprint());
            return screen;
        }

        // The screen currently open, if any.
        public static CardScreenBase Current => current;
        public static bool AnyOpen => current != null;
        public static GlyphBackdrop CurrentBackdrop => current != null ? current.backdrop : null;

        public static void CloseIfOpen()
        {
            if (current != null)
            {
                current.Close();
            }
        }

        // Hide/show the open screen without closing it. Cards and the backdrop keep their layout;
        // only visibility and interaction change.
        public static bool SetHidden(bool hidden)
        {
            if (current == null) return false;
            current.ApplyHidden(hidden);
            return true;
        }
        public static bool IsHidden => current != null && current.hidden;

        public static Transform HiddenRoot => current != null && current.hidden ? current.transform : null;

        private void ApplyHidden(bool on)
        {
            hidden = on;
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }
            group.alpha = on ? 0f : 1f;
            group.blocksRaycasts = !on;
            group.interactable = !on;
            foreach (ICardView view in ViewsInScreen())
            {
                view.SetRendering(!on);
            }
        }
        private bool hidden;

        protected IEnumerable<ICardView> ViewsInScreen()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is ICardView view)
                {
                    yield return view;
                }
            }
        }

        // A continue request reaches an open screen through here. True means the screen handled it;
        // false runs the generic path as if no overlay existed.
        public static bool SimulateContinue()
        {
            return current != null && current.OnSimulateContinue();
        }

        protected virtual bool OnSimulateContinue()
        {
            return false;
        }

        protected virtual bool DeckButtonEnabled => !picked;

        // Title above the card band, coin label, deck button, menu music, the optional backdrop plate
        // and the shadow layer.
        protected void BuildChrome(string title, float bandCenterY, float bandHeight, float footerY, bool withBackdrop, float bandWidth = 0f)
        {
            float bandTop = bandCenterY + bandHeight * 0.5f;
            float bottomGap = bandCenterY - bandHeight * 0.5f - footerY;
            UiFactory.CreateText(transform, "Title", title, 54f, new Vector2(0f, bandTop + bottomGap), new Vector2(1400f, 70f), TextAlignmentOptions.Center);
            coinLabel = CoinLabel.Create(transform, RoguelikeFlow.Session != null ? RoguelikeFlow.Session.Money : 0);
            BuildDeckButton();
            MenuAudio.EnsureMenuMusic();
            backdrop = withBackdrop && Card3D.Available ? GlyphBackdrop.Create(transform, bandCenterY, bandHeight, bandWidth, 40f) : null;
            shadowLayer = CreateLayer("ShadowLayer");
        }

        // The deck button sits inside a centred-pivot holder so it can bounce around its own centre.
        private void BuildDeckButton()
        {
            Button button = UiFactory.CloneMenuButton(transform, "DeckButton", "DECK", () =>
            {
                if (DeckButtonEnabled)
                {
                    RoguelikeFlow.OpenDeckViewer();
                }
            }, DeckButtonPosition);
            if (button == null)
            {
                return;
            }
            UiFactory.FitButtonToLabel(button, 56f, 0f, 96f);
            RectTransform rect = button.GetComponent<RectTransform>();
            Vector2 size = rect.sizeDelta;

            RectTransform bounce = new GameObject("DeckButtonBounce", typeof(RectTransform)).GetComponent<RectTransform>();
            bounce.SetParent(transform, false);
            bounce.anchorMin = bounce.anchorMax = new Vector2(0f, 1f);
            bounce.pivot = new Vector2(0.5f, 0.5f);
            bounce.sizeDelta = size;
            bounce.anchoredPosition = DeckButtonPosition + new Vector2(size.x, -size.y) * 0.5f;

            rect.SetParent(bounce, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            DeckButtonRect = rect;
            deckBounce = bounce;
        }

        // A picked card reached the deck button: sound plus a short bounce.
        protected void OnCardLanded()
        {
            PreviewRig.PlayHoverSound();
            if (deckBounce == null)
            {
                return;
            }
            if (deckBounceRoutine != null)
            {
                StopCoroutine(deckBounceRoutine);
            }
            deckBounceRoutine = StartCoroutine(DeckBounceRoutine());
        }

        private IEnumerator DeckBounceRoutine()
        {
            float t = 0f;
            while (t < 1f && deckBounce != null)
            {
                t += Time.unscaledDeltaTime / DeckBounceSec;
                float s = 1f + (DeckBounceScale - 1f) * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                deckBounce.localScale = Vector3.one * s;
                yield return null;
            }
            if (deckBounce != null)
            {
                deckBounce.localScale = Vector3.one;
            }
            deckBounceRoutine = null;
        }

        // A full-screen child layer of the overlay.
        protected RectTransform CreateLayer(string layerName)
        {
            GameObject go = new GameObject(layerName, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            UiFactory.Stretch(rt);
            return rt;
        }

        protected static string RefreshLabel(int cost, int free)
        {
            if (free <= 0)
            {
                return "REFRESH  -" + cost.ToString();
            }
            return "REFRESH  x" + free.ToString();
        }

        // Places two footer buttons either side of the centre, or a single one centred.
        protected static void LayoutFooterPair(Button left, Button right, float y)
        {
            RectTransform l = left != null ? left.GetComponent<RectTransform>() : null;
            RectTransform r = right != null ? right.GetComponent<RectTransform>() : null;
            if (l != null && r != null)
            {
                l.anchoredPosition = new Vector2(-(l.sizeDelta.x * 0.5f + FooterButtonGap), y);
                r.anchoredPosition = new Vector2(r.sizeDelta.x * 0.5f + FooterButtonGap, y);
                return;
            }
            if (l != null)
            {
                l.anchoredPosition = new Vector2(0f, y);
                return;
            }
            if (r != null)
            {
                r.anchoredPosition = new Vector2(0f, y);
            }
        }

        // Builds a clickable 3D card; null when the card cannot be set up.
        protected Card3D Build3DCard(CardChoice choice, Transform parent, RectTransform shadowParent, int rtHeight, UnityAction onClick, bool tintable = false)
        {
            GameObject go = new GameObject("RoguelikeCard", typeof(RectTransform), typeof(RawImage), typeof(Button), typeof(Card3D));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Card3D card = go.GetComponent<Card3D>();
            if (!card.SetupCard(choice, shadowParent, rtHeight, tintable))
            {
                Destroy(go);
                return null;
            }
            WireBackdropHover(card);
            WireButton(go, card, onClick);
            return card;
        }

        // Builds a clickable 3D item; null when the item cannot be set up.
        protected ItemView3D Build3DItem(ItemChoice choice, Transform parent, RectTransform shadowParent, int rtHeight, UnityAction onClick)
        {
            GameObject go = new GameObject("RoguelikeItem", typeof(RectTransform), typeof(RawImage), typeof(Button), typeof(ItemView3D));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            ItemView3D item = go.GetComponent<ItemView3D>();
            if (!item.SetupItem(choice, shadowParent, rtHeight))
            {
                Destroy(go);
                return null;
            }
            WireBackdropHover(item);
            WireButton(go, item, onClick);
            return item;
        }

        private static void WireButton(GameObject host, ICardView view, UnityAction onClick)
        {
            Button button = host.GetComponent<Button>();
            button.targetGraphic = view.HitArea != null ? view.HitArea.GetComponent<Image>() : null;
            button.transition = Selectable.Transition.None;
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
        }

        // Hovering a card swaps the shared backdrop to the card's faction icon, tinted for milestone
        // cards; leaving it clears the backdrop again.
        protected void WireBackdropHover(ICardView view)
        {
            ICardView captured = view;
            view.HoverChanged += on =>
            {
                if (backdrop == null)
                {
                    return;
                }
                if (on)
                {
                    backdrop.SetIcon(captured.FactionSprite);
                    backdrop.SetTint(captured.IsMilestone ? captured.MilestoneTint : (Color?)null);
                }
                else
                {
                    backdrop.ClearIcon();
                    backdrop.SetTint(null);
                }
            };
        }

        // The pick freeze for any view: hands the animation over, drops the hover, hides the labels
        // and the milestone hover, and makes the view's button unclickable.
        protected static void FreezeView(GameObject buttonHost, ICardView view)
        {
            if (view != null)
            {
                view.AnimationOwned = true;
                view.SimulateHover(false);
                view.SetLabelsShown(false);
                view.SetMilestoneHover(false);
            }
            if (buttonHost != null)
            {
                Button button = buttonHost.GetComponentInChildren<Button>(true);
                if (button != null)
                {
                    button.interactable = false;
                }
            }
        }

        // Clears the backdrop's hover icon and tint. Safe when there is none.
        protected void ClearBackdropHover()
        {
            if (backdrop == null)
            {
                return;
            }
            backdrop.ClearIcon();
            backdrop.SetTint(null);
        }

        protected IEnumerator SwipeOutRoutine(RectTransform rect, float targetY, float delay, System.Action done)
        {
            yield return Delay(delay);
            Vector2 from = rect != null ? rect.anchoredPosition : Vector2.zero;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                t += Time.unscaledDeltaTime / SwipeOutSec;
                float k = EaseIn(Mathf.Clamp01(t));
                rect.anchoredPosition = new Vector2(from.x, Mathf.Lerp(from.y, targetY, k));
                yield return null; // unscaled screen animation: paint every frame
            }
            done?.Invoke();
        }

        // Swipe-in to slot over SwipeInSec after the given delay.
        protected IEnumerator SwipeInOne(RectTransform rect, Vector2 slot, float delay)
        {
            // One frame first, before the delay starts.
            yield return null;
            yield return Delay(delay);
            Vector2 from = rect != null ? rect.anchoredPosition : Vector2.zero;
            float t = 0f;
            while (t < 1f && rect != null)
            {
                if (picked)
                {
                    yield break; // a mid-swipe pick owns the position now
                }
                t += Time.unscaledDeltaTime / SwipeInSec;
                rect.anchoredPosition = Vector2.Lerp(from, slot, EaseOut(Mathf.Clamp01(t)));
                yield return null; // unscaled screen animation: paint every frame
            }
            if (rect != null && !picked)
            {
                rect.anchoredPosition = slot;
            }
        }

        // Tween the picked card from its slot to the deck button and shrink it away.
        protected IEnumerator FlyToDeckRoutine(RectTransform mover, ICardView view, float delay, System.Action done)
        {
            yield return Delay(delay);
            if (mover == null)
            {
                done?.Invoke();
                yield break;
            }

            Vector2 from = mover.anchoredPosition;
            Vector3 fromScale = mover.localScale;
            // Target = deck button position expressed in the mover's own parent space.
            Vector2 target = DeckTargetPositionIn(mover.parent as RectTransform);

            float t = 0f;
            while (t < 1f && mover != null)
            {
                t += Time.unscaledDeltaTime / FlyToDeckSec;
                float k = EaseInOut(Mathf.Clamp01(t));
                mover.anchoredPosition = Vector2.Lerp(from, target, k);
                mover.localScale = Vector3.Lerp(fromScale, Vector3.one * FlyToDeckScale, k);
                yield return null; // unscaled screen animation: paint every frame
            }

            // The view is hidden after the fly, taking its own shadow with it.
            if (view != null)
            {
                view.HideWithShadow();
            }
            else if (mover != null)
            {
                mover.gameObject.SetActive(false);
            }
            OnCardLanded();

            // One beat with just the deck button bouncing, then go.
            yield return Delay(DeckBounceSec);
            done?.Invoke();
        }

        // Deck button position expressed in the given space (the overlay's when null).
        protected Vector2 DeckTargetPositionIn(RectTransform space)
        {
            if (space == null)
            {
                space = transform as RectTransform;
            }
            if (DeckButtonRect == null || space == null)
            {
                return Vector2.zero;
            }
            Vector3 world = DeckButtonRect.TransformPoint(DeckButtonRect.rect.center);
            Vector3 local = space.InverseTransformPoint(world);
            return new Vector2(local.x, local.y);
        }

        // Overlay-unit height; the screen height when the overlay has no usable rect yet.
        protected float OverlayHeight()
        {
            RectTransform rt = transform as RectTransform;
            float h = rt != null ? rt.rect.height : 0f;
            return h > 1f ? h : Screen.height;
        }

        protected static IEnumerator Delay(float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        protected static float EaseIn(float t) { return t * t; }
        protected static float EaseOut(float t) { return 1f - (1f - t) * (1f - t); }
        protected static float EaseInOut(float t) { return t * t * (3f - 2f * t); }

        protected override void Update()
        {
            if (picked || hidden)
            {
                return;
            }
            base.Update();
        }
        protected override void OnDestroyOverlay()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    // A fully resolved card display for the reward screens.
    public class CardChoice
    {
        public string Label;
        public bool Localized;
        public string Hover;
        public string Badge;
        public string Description;
        public string Badge2;
        public Color? Badge2Color;
        public System.Action<System.Action<Sprite>> BadgeIconLoader;
        public int BadgeIconCount;
        public Sprite BottomLabelIcon;
        public Color? BottomLabelIconColor;
        public bool BottomLabelIconLeading;
        public System.Action<System.Action<Sprite>> IconLoader;
        public bool DarkCard;
        public bool Use3DCard;
        public Color? FactionColor;
        public System.Action<System.Action<Sprite>> FactionIconLoader;
        public string FactionLabel;
        public string BottomLabel;
        public Color? BottomLabelColor;
        public bool WideIcon;
        public bool MultilineLabel;
        public bool Milestone;
        public System.Action OnPickStart;
    }

    public class RefreshResult
    {
        public CardChoice[] Cards;
        public ShopOffer[] Offers;
        public int Money;
        public int NextCost;
        public int NextFree;
        public bool NextEnabled;
    }

    // What one overlay does with its refresh button: the cost, the free presses left, whether it is
    // enabled, and the click that builds a fresh display set.
    public class RefreshDescriptor
    {
        public int Cost;
        public int Free;
        public bool Enabled;
        public System.Func<RefreshResult> OnRefresh;
    }
}
