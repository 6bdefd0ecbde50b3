using System;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Cosmetic presentation of an already-resolved bonus-seconds roll. The chest pops in and a pointer
    /// sweeps along it: fast laps first, then it eases onto the stopping point. The chest is tinted for
    /// success or failure and slides off after a one-second buffer. A tap skips ahead to the tint. onDone
    /// is called at most once.
    /// </summary>
    public class TimeBonusRollScreen : OverlayScreen
    {
        private const float ChestSize = 420f;
        private const float PickerWidthFactor = 1.2f;
        private const float TriangleSize = 44f;

        private const float ScaleInSeconds = 0.35f;
        private const float TriangleFadeSeconds = 0.3f;
        private const int FastLaps = 5;
        private const float FastLapsSeconds = 1.9f;
        private const float TintSeconds = 0.3f;
        private const float BufferSeconds = 1f;
        private const float SwipeOutSeconds = 0.25f;

        private static readonly Color BackIdle = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color FillSuccess = new Color(0.35f, 0.95f, 0.35f);
        private static readonly Color BackSuccess = new Color(0.05f, 0.5f, 0.05f, 0.85f);
        private static readonly Color FillFail = new Color(0.95f, 0.3f, 0.3f);
        private static readonly Color BackFail = new Color(0.6f, 0.06f, 0.06f, 0.85f);

        private static TimeBonusRollScreen current;

        /// <summary>Display phases, in the order they play.</summary>
        private enum Phase
        {
            ScaleIn = 0,
            TriangleFade = 1,
            Roll = 2,
            Tint = 3,
            Buffer = 4,
            SwipeOut = 5
        }

        private static Sprite triangleSprite;

        private BonusRollResult roll;
        private Action onDone;

        private RectTransform chestRoot;
        private Image back;
        private Image fill;
        private Image triangle;
        private Phase phase;
        private float t;
        private float decelSeconds;
        private float finalP;
        private float chestHeight;
        private float pointerX;

        /// <summary>True while the roll display is up (post-battle flow waits on this).</summary>
        public static bool IsOpen => current != null;

        /// <summary>Investigation hook: phase name, null when closed.</summary>
        public static string PhaseName => current != null ? current.phase.ToString() : null;

        /// <summary>Tears the display down without reporting (scene teardown).</summary>
        public static void CloseIfOpen()
        {
            if (current != null) current.Close();
        }

        /// <summary>Skips the open display ahead to its tint, if one is open.</summary>
        public static void SkipCurrent()
        {
            if (current != null) current.Skip();
        }

        /// <summary>Opens the display for the given roll; onDone fires once it finishes.</summary>
        public static void Open(BonusRollResult roll, Action onDone)
        {
            CloseIfOpen();
            GameObject go = UiFactory.CreateOverlay("RoguelikeRollOverlay");
            if (go == null)
            {
                if (onDone != null) onDone();
                return;
            }

            MenuAudio.EnsureMenuMusic();
            TimeBonusRollScreen screen = go.AddComponent<TimeBonusRollScreen>();
            screen.roll = roll;
            screen.onDone = onDone;
            screen.OnBack = screen.Skip;
            screen.BuildUi(go.transform);
            current = screen;
        }

        private void BuildUi(Transform parent)
        {
            GameObject go = new GameObject("Chest", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            chestRoot = go.GetComponent<RectTransform>();
            chestRoot.anchorMin = chestRoot.anchorMax = new Vector2(0.5f, 0.5f);
            chestRoot.pivot = new Vector2(0.5f, 0.5f);
            chestRoot.anchoredPosition = Vector2.zero;
            chestRoot.localScale = Vector3.zero;

            Sprite chestSprite = BattleTimerHud.GetChestSprite();
            float aspect = UiFactory.SpriteAspect(chestSprite);
            float chestWidth = aspect >= 1f ? ChestSize : ChestSize * aspect;
            chestHeight = aspect >= 1f ? ChestSize / aspect : ChestSize;
            chestRoot.sizeDelta = new Vector2(chestWidth, chestHeight);

            // the back and the chance fill share the chest sprite
            back = CreateImage(chestRoot, "ChestBack", chestSprite, BackIdle);
            UiFactory.Stretch(back.rectTransform);

            fill = CreateImage(chestRoot, "ChestFill", chestSprite, Color.white);
            UiFactory.Stretch(fill.rectTransform);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = 0;
            fill.fillAmount = Mathf.Clamp01(roll.ChancePercent / 100f);

            // the shipped picker sprite when available, the procedural one otherwise
            Sprite pickerSprite = BattleTimerHud.GetPickerSprite();
            triangle = CreateImage(chestRoot, "Pointer", pickerSprite != null ? pickerSprite : GetTriangleSprite(), new Color(1f, 1f, 1f, 0f));
            triangle.rectTransform.anchorMin = triangle.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            triangle.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            if (pickerSprite != null)
            {
                float pickerSize = chestWidth * PickerWidthFactor;
                triangle.rectTransform.sizeDelta = new Vector2(pickerSize, pickerSize / UiFactory.SpriteAspect(pickerSprite));
                pointerX = 0f;
            }
            else
            {
                triangle.rectTransform.sizeDelta = new Vector2(TriangleSize, TriangleSize);
                pointerX = -(chestWidth + TriangleSize) / 2f - 6f; // procedural: just past the chest's left edge
            }
            finalP = 1f - Mathf.Clamp01(roll.Value01); // pointer parameter: 0 at the chest's top, 1 at its bottom
            // the closing 1 + finalP laps take as long as that many laps at the fast laps' average rate
            decelSeconds = (1f + finalP) * FastLapsSeconds / FastLaps;
            SetPointer(0f); // at the top, invisible until the triangle fades in
        }

        protected override void Update()
        {
            base.Update();

            // before the phase switch: popping in and running the sweep are both skipped by a tap
            if (Input.GetMouseButtonDown(0)) Skip();

            t += Time.unscaledDeltaTime;
            switch (phase)
            {
                case Phase.ScaleIn:
                {
                    float u = Mathf.Clamp01(t / ScaleInSeconds);
                    float ease = 1f - (1f - u) * (1f - u) * (1f - u); // ease-out
                    chestRoot.localScale = new Vector3(ease, ease, 1f);
                    if (u >= 1f) Next(Phase.TriangleFade);
                    break;
                }

                case Phase.TriangleFade:
                {
                    float u = Mathf.Clamp01(t / TriangleFadeSeconds);
                    SetTriangleAlpha(u);
                    if (u >= 1f) Next(Phase.Roll);
                    break;
                }

                case Phase.Roll:
                {
                    if (t < FastLapsSeconds)
                    {
                        // the fast laps: eased in over FastLapsSeconds, wrapping from the bottom back to the top
                        float ui = t / FastLapsSeconds;
                        SetPointer(FastLaps * ui * ui % 1f);
                        break;
                    }

                    float f = (t - FastLapsSeconds) / decelSeconds;
                    if (f >= 1f)
                    {
                        SetPointer(finalP); // settles on the spot
                        Next(Phase.Tint);
                        break;
                    }

                    // ease out over the remaining laps onto the stopping point
                    float totalParam = 1f + finalP;
                    SetPointer((FastLaps + totalParam * (1f - (1f - f) * (1f - f))) % 1f);
                    break;
                }

                case Phase.Tint:
                {
                    float u = Mathf.Clamp01(t / TintSeconds);
                    fill.color = Color.Lerp(Color.white, roll.Success ? FillSuccess : FillFail, u);
                    back.color = Color.Lerp(BackIdle, roll.Success ? BackSuccess : BackFail, u);
                    if (u >= 1f) Next(Phase.Buffer);
                    break;
                }

                case Phase.Buffer:
                    if (t >= BufferSeconds) Next(Phase.SwipeOut);
                    break;

                case Phase.SwipeOut:
                {
                    float u = Mathf.Clamp01(t / SwipeOutSeconds);
                    float ease = u * u; // ease-in
                    // slides down off the screen
                    chestRoot.anchoredPosition = new Vector2(0f, -ease * SwipeOutDistance());
                    if (u >= 1f) Finish();
                    break;
                }
            }
        }

        /// <summary>Half the screen height plus the chest's own height.</summary>
        private float SwipeOutDistance()
        {
            RectTransform canvas = chestRoot.parent as RectTransform;
            return (canvas != null ? canvas.rect.height * 0.5f : 540f) + chestHeight;
        }

        /// <summary>Tap / back: before the tint, sets chest, triangle and pointer to their final state and starts the tint.</summary>
        public void Skip()
        {
            if (phase >= Phase.Tint) return;
            chestRoot.localScale = Vector3.one;
            SetTriangleAlpha(1f);
            SetPointer(finalP);
            Next(Phase.Tint);
        }

        private void Finish()
        {
            Action done = onDone;
            onDone = null;
            Close();
            if (done != null) done();
        }

        private void Next(Phase next)
        {
            phase = next;
            t = 0f;
        }

        private void SetPointer(float p)
        {
            triangle.rectTransform.anchoredPosition = new Vector2(pointerX, chestHeight / 2f - p * chestHeight);
        }

        private void SetTriangleAlpha(float a)
        {
            Color c = triangle.color;
            c.a = a;
            triangle.color = c;
        }

        protected override void OnDestroyOverlay()
        {
            if (current == this) current = null;
        }

        private static Image CreateImage(Transform parent, string name, Sprite sprite, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false; // taps go to the overlay root
            return image;
        }

        /// <summary>Procedural pointer: a triangle with its base at the left, pointing right.</summary>
        private static Sprite GetTriangleSprite()
        {
            if (triangleSprite != null) return triangleSprite;

            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float ux = x / (float)(size - 1);
                    float uy = y / (float)(size - 1);
                    // full height at the base (left), narrowing to the apex at the right
                    float halfWidth = 0.5f * (1f - ux);
                    float inside = Mathf.Clamp01(((halfWidth - Mathf.Abs(uy - 0.5f)) * size));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, inside));
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            triangleSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            return triangleSprite;
        }
    }
}
