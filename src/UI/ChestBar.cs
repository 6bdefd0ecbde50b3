/*
 * Builds the chest icon used as a fill gauge: a centred holder sized to the sprite's aspect, a
 * half-transparent back image, and a white copy of the sprite set to fill horizontally from the
 * left, starting full.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public static class ChestBar
    {
        /// <summary>Half-transparent black shown behind the chest fill.</summary>
        public static readonly Color BackColor = new Color(0f, 0f, 0f, 0.5f);

        /// <summary>Builds the chest icon: a dark back image and a horizontally
        /// filled copy over it, sharing one rect. Returns the chest rect; both
        /// images are out params.</summary>
        public static RectTransform Create(Transform parent, float box,
            out Image back, out Image fill)
        {
            Sprite sprite = ChestIcons.Chest;

            GameObject holder = new GameObject("Chest", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            RectTransform rt = holder.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // Fit the box to the sprite's aspect so the art isn't distorted.
            float aspect = SpriteLoader.SpriteAspect(sprite);
            // The longer side gets the full box: with a box of 100, an aspect of 2 gives 100x50
            // and an aspect of 0.5 gives 50x100.
            rt.sizeDelta = aspect >= 1f ? new Vector2(box, box / aspect)
                                        : new Vector2(box * aspect, box);

            back = UiFactory.CreateImage(rt, "ChestBack", sprite, BackColor, true, false);
            // The fill is created after the back, so it draws on top; lowering fillAmount uncovers
            // the dark back from the right edge.
            fill = UiFactory.CreateImage(rt, "ChestFill", sprite, Color.white, true, false);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = 0;
            fill.fillAmount = 1f;
            return rt;
        }
    }
}
