/*
 * Runs a chance roll as a fixed sequence of phases: the chest scales in, the pointer fades in,
 * spins through fast laps, slows to rest on the rolled value, the chest tints green or red, it
 * holds, and then it slides off the bottom. Open builds the overlay and stores the roll and
 * callback. From then on, Update advances one phase at a time, and Next resets the per-phase
 * clock. A click or the back action calls Skip, which jumps to the tint. Finish closes the overlay
 * and calls the callback once.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The timed bonus roll: the chest scales in, the pointer fades in, spins through fast laps,
    /// slows and stops on the rolled value, the tint flips to the outcome, it holds a beat, and
    /// the chest swipes off.
    /// </summary>
    public class TimeBonusRollScreen : SingletonOverlay<TimeBonusRollScreen>
    {
        private const float ChestSize = 420f;
        private const float PickerWidthFactor = 1.2f;

        private static readonly Color BackIdle = ChestBar.BackColor;
        private static readonly Color FillSuccess = new Color(0.35f, 0.95f, 0.35f);
        private static readonly Color BackSuccess = new Color(0.05f, 0.5f, 0.05f, 0.85f);
        private static readonly Color FillFail = new Color(0.95f, 0.3f, 0.3f);
        private static readonly Color BackFail = new Color(0.6f, 0.06f, 0.06f, 0.85f);

        private const float TriangleSize = 44f;
        private const float ScaleInSeconds = 0.35f;
        private const float PointerFadeSeconds = 0.3f;
        private const int FastLaps = 5;
        private const float FastLapsSeconds = 1.9f;
        private const float TintSeconds = 0.3f;
        private const float BufferSeconds = 1.0f;
        private const float SwipeOutSeconds = 0.25f;

        /// <summary>Fallback pointer used when no picker sprite is available.</summary>
        private static Sprite triangleSprite;

        /// <summary>
        /// Roll and callback are set by Open before BuildUi runs, because BuildUi reads the roll's
        /// chance and value.
        /// </summary>
        private TimeBonusRoll roll;
        private Action onDone;
        private RectTransform chestRoot;
        private Image back;
        private Image fill;
        private Image pointer;

        /// <summary>
        /// Declaration order matters: Skip compares phases with &gt;=, so a new phase must go in
        /// its proper place in the sequence.
        /// </summary>
        private enum Phase { ScaleIn, PointerFade, Roll, Tint, Buffer, SwipeOut }

        private Phase phase;
        /// <summary>
        /// Seconds since the current phase began; Next zeroes it, so every phase times itself from
        /// its own start.
        /// </summary>
        private float t;
        private float decelSeconds;
        /// <summary>
        /// Pointer rest position as a fraction from the top of the chest. 0 is the top edge and 1
        /// is the bottom edge.
        /// </summary>
        private float finalP;
        private float chestHeight;
        /// <summary>
        /// Fixed X of the pointer. The picker sprite sits centred on the chest, and the fallback
        /// triangle sits to its left.
        /// </summary>
        private float pointerX;

        public static void Open(TimeBonusRoll roll, Action onDone)
        {
            CloseIfOpen();
            GameObject overlay = UiFactory.CreateOverlay("RoguelikeRollOverlay");
            // Without an overlay nothing can animate, so the callback runs at once and the caller
            // is not left waiting.
            if (overlay == null)
            {
                if (onDone != null) onDone();
                return;
            }
            TimeBonusRollScreen screen = overlay.AddComponent<TimeBonusRollScreen>();
            screen.roll = roll;
            screen.onDone = onDone;
            screen.OnBack = screen.Skip;
            screen.BuildUi(overlay.transform);
            Instance = screen;
        }

        private void BuildUi(Transform parent)
        {
            chestRoot = ChestBar.Create(parent, ChestSize, out back, out fill);
            // Starts at zero scale so the ScaleIn phase grows it from nothing.
            chestRoot.localScale = Vector3.zero;
            float width = chestRoot.sizeDelta.x;
            chestHeight = chestRoot.sizeDelta.y;

            // ChancePercent is on a 0–100 scale, so 40 fills 0.4 of the bar; values outside the
            // range are clamped.
            fill.fillAmount = Mathf.Clamp01(roll.ChancePercent / 100f);

            Sprite pickerSprite = ChestIcons.Picker;
            pointer = UiFactory.CreateImage(chestRoot, "Pointer",
                pickerSprite != null ? pickerSprite : GetTriangleSprite(),
                new Color(1f, 1f, 1f, 0f), false, false);
            if (pickerSprite != null)
            {
                float pw = width * PickerWidthFactor;
                pointer.rectTransform.sizeDelta = new Vector2(pw, pw / SpriteLoader.SpriteAspect(pickerSprite));
                pointerX = 0f;
            }
            else
            {
                pointer.rectTransform.sizeDelta = new Vector2(TriangleSize, TriangleSize);
                // Puts the triangle's right tip 6 units left of the chest's left edge. With a
                // width of 420 this gives -(420+44)/2-6 = -238.
                pointerX = -(width + TriangleSize) / 2f - 6f;
            }

            // Inverted so that a value of 1 rests at the top. For example, Value01 0.25 gives
            // finalP 0.75, and SetPointer puts that at chestHeight/2 - 0.75*chestHeight = -0.25 of
            // the height.
            finalP = 1f - Mathf.Clamp01(roll.Value01);
            // Uses the fast phase's average lap time (1.9/5 = 0.38 s) for each of the 1+finalP
            // laps still to travel. With finalP 0.75 the slowdown lasts 0.665 s.
            decelSeconds = (1f + finalP) * FastLapsSeconds / FastLaps;

            SetPointer(0f);
        }

        protected override void Update()
        {
            base.Update();

            // Any left click skips, in addition to the OnBack route set in Open.
            if (Input.GetMouseButtonDown(0)) Skip();

            // Unscaled time keeps the animation running while the game's time scale is zero.
            t += Time.unscaledDeltaTime;
            switch (phase)
            {
                case Phase.ScaleIn:
                {
                    float p = Mathf.Clamp01(t / ScaleInSeconds);
                    float s = Ease.OutCubic(p);
                    chestRoot.localScale = new Vector3(s, s, 1f);
                    if (p >= 1f) Next(Phase.PointerFade);
                    break;
                }
                case Phase.PointerFade:
                {
                    float p = Mathf.Clamp01(t / PointerFadeSeconds);
                    SetPointerAlpha(p);
                    if (p >= 1f) Next(Phase.Roll);
                    break;
                }
                case Phase.Roll:
                {
                    if (t < FastLapsSeconds)
                    {
                        // fast laps, accelerating: p rises quadratically, so the pointer gains speed
                        float u = t / FastLapsSeconds;
                        // At u = 1 this reaches exactly 5 laps, which is 0 after % 1. The slowdown
                        // therefore starts from the top, where the fast laps end.
                        SetPointer((FastLaps * u * u) % 1f);
                    }
                    else
                    {
                        float u = (t - FastLapsSeconds) / decelSeconds;
                        if (u >= 1f)
                        {
                            // Snaps to the exact result rather than relying on the last eased
                            // frame.
                            SetPointer(finalP);
                            Next(Phase.Tint);
                        }
                        else
                        {
                            // slowing laps that come to rest on the rolled value
                            float total = 1f + finalP;
                            // The 5 whole laps drop out under % 1, so the sweep covers one more
                            // full lap plus finalP. % 1 wraps the pointer from the bottom back to
                            // the top.
                            SetPointer((FastLaps + total * Ease.Out(u)) % 1f);
                        }
                    }
                    break;
                }
                case Phase.Tint:
                {
                    float p = Mathf.Clamp01(t / TintSeconds);
                    // Fill blends from white and back from the idle colour to the outcome colours
                    // over TintSeconds.
                    fill.color = Color.Lerp(Color.white, roll.Success ? FillSuccess : FillFail, p);
                    back.color = Color.Lerp(BackIdle, roll.Success ? BackSuccess : BackFail, p);
                    if (p >= 1f) Next(Phase.Buffer);
                    break;
                }
                case Phase.Buffer:
                {
                    if (t >= BufferSeconds) Next(Phase.SwipeOut);
                    break;
                }
                case Phase.SwipeOut:
                {
                    float p = Mathf.Clamp01(t / SwipeOutSeconds);
                    float e = Ease.In(p);
                    // Moves straight down and ends one full chest height past the host's bottom
                    // half, so the chest is out of view when Finish runs.
                    chestRoot.anchoredPosition = new Vector2(0f, -e * SwipeOutDistance());
                    if (p >= 1f) Finish();
                    break;
                }
            }
        }

        /// <summary>Distance to travel so the chest exits fully past the bottom edge.</summary>
        private float SwipeOutDistance()
        {
            RectTransform hostRect = chestRoot.parent as RectTransform;
            // Without a RectTransform parent, half the reference resolution height stands in for
            // the host's half height.
            float hostHalf = hostRect != null ? hostRect.rect.height * 0.5f : UiFactory.ReferenceResolution.y * 0.5f;
            return hostHalf + chestHeight;
        }

        /// <summary>Click finishes the animation now, showing the outcome.</summary>
        public void Skip()
        {
            // Once the result is showing, skipping does nothing, so the tint, hold and swipe
            // always play out.
            if (phase >= Phase.Tint) return;
            // Forces every earlier phase to its end state, because the skip can come mid scale-in
            // or mid fade.
            chestRoot.localScale = Vector3.one;
            SetPointerAlpha(1f);
            SetPointer(finalP);
            Next(Phase.Tint);
        }

        private void Finish()
        {
            Action done = onDone;
            // Cleared before closing so the callback can fire only once. It runs after the screen
            // is gone.
            onDone = null;
            CloseScreen();
            if (done != null) done();
        }

        private void Next(Phase next)
        {
            phase = next;
            t = 0f;
        }

        private void SetPointer(float p)
        {
            pointer.rectTransform.anchoredPosition = new Vector2(pointerX, chestHeight / 2f - p * chestHeight);
        }

        private void SetPointerAlpha(float a)
        {
            Color c = pointer.color;
            c.a = a;
            pointer.color = c;
        }

        /// <summary>
        /// Right-pointing white triangle with softened edges, generated once and cached.
        /// </summary>
        private static Sprite GetTriangleSprite()
        {
            if (triangleSprite != null) return triangleSprite;
            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / (size - 1);
                    float v = (float)y / (size - 1);
                    // Inside the triangle when |v-0.5| is under half of (1-u): full height at the
                    // left edge, narrowing to a tip at the right middle. Multiplying by size turns
                    // the distance into roughly one pixel of soft edge.
                    float a = Mathf.Clamp01((0.5f * (1f - u) - Mathf.Abs(v - 0.5f)) * size);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            triangleSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            return triangleSprite;
        }
    }
}
