/*
 * Draws the time bonus timer as an overlay. Ensure builds one static instance on a root canvas
 * from UiFactory. Each frame, Sync copies TimeBonusTimer's static values into a radial ring that
 * shows the current period and a chest bar that shows the remaining chance. Close destroys the
 * overlay and clears the static handle, so the next Ensure builds a new one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>The time bonus clock and chest bar, drawn in screen space at the top right.</summary>
    public class BattleTimerHud : MonoBehaviour
    {
        /// <summary>
        /// The one live overlay, which Ensure, Close and Exists all go through.
        /// </summary>
        static BattleTimerHud instance;

        public const int SortingOrder = 500;
        const float HudSize = 140f;
        static Sprite ringSprite;
        Image ring;
        Image chestFill;

        /// <summary>True between a battle's Ensure and its Close.</summary>
        public static bool Exists
            => instance != null;

        public static void Close()
        {
            // Unity's Destroy takes effect at the end of the frame, so the instance is cleared
            // here at once, letting an Ensure in the same frame build a new one.
            if (instance != null)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
        }

        /// <summary>Idempotent.</summary>
        public static void Ensure()
        {
            if (instance != null)
                return;
            var root = UiFactory.CreateRootOverlay("RoguelikeTimerHud", SortingOrder);
            instance = root.AddComponent<BattleTimerHud>();
            instance.Build(root.transform);
        }

        void Build(Transform root)
        {
            var layout = new GameObject("TimerRoot", typeof(RectTransform));
            layout.transform.SetParent(root, false);
            var rect = layout.GetComponent<RectTransform>();
            // The square is anchored and pivoted at the top right, then moved 40 units in on each
            // axis, so it sits inside that corner.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-40f, -40f);
            rect.sizeDelta = new Vector2(HudSize, HudSize);

            // The chest bar is built first, at 80 percent of the square (112 units). The ring is
            // created after it, so it draws on top.
            ChestBar.Create(layout.transform, HudSize * 0.8f, out _, out chestFill);
            ring = UiFactory.CreateImage(layout.transform, "Ring", GetRingSprite(), Color.white);
            ring.type = Image.Type.Filled;
            ring.fillMethod = Image.FillMethod.Radial360;
            ring.fillOrigin = (int)Image.Origin360.Top;
            ring.fillClockwise = true;
            ring.fillAmount = 1f;
            Sync();
        }

        void Update()
            => Sync();

        void Sync()
        {
            // Example: with 7.5 of 10 seconds left the ring is three quarters full, and a chance
            // of 56.25 fills the chest bar to 0.5625.
            if (ring != null)
                ring.fillAmount = Mathf.Clamp01(TimeBonusTimer.SecondsRemaining / TimeBonusTimer.TickSeconds);
            if (chestFill != null)
                chestFill.fillAmount = Mathf.Clamp01(TimeBonusTimer.ChancePercent / 100f);
        }

        void OnDestroy()
        {
            // Only the registered instance clears the handle, so destroying a stray duplicate
            // leaves the handle in place.
            if (instance == this)
                instance = null;
        }

        // A plain white ring generated once.
        static Sprite GetRingSprite()
        {
            // The sprite is cached statically, so every overlay reuses one texture.
            if (ringSprite != null)
                return ringSprite;
            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            var px = new Color[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Alpha falls to zero between radius 118 and 120 on the outside and between
                    // 108 and 106 on the inside. The opaque band therefore runs from 108 to 118
                    // pixels, with two-pixel soft edges.
                    float outer = Mathf.Clamp01((120f - dist) / 2f);
                    float inner = Mathf.Clamp01((dist - 106f) / 2f);
                    px[y * size + x] = new Color(1f, 1f, 1f, outer * inner);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            ringSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return ringSprite;
        }
    }
}
