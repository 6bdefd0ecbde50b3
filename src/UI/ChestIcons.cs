/*
 * Exposes the chest and picker sprites, each read through a CachedPngSprite. Only the chest has a
 * fallback: a small pixel-art chest drawn from a character grid.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public static class ChestIcons
    {
        public static UnityEngine.Sprite Chest => chest.Get();
        public static UnityEngine.Sprite Picker => picker.Get();

        // Fallback only: a tiny pixel-art chest used when chest.png is missing.
        // '#' white frame, '+' grey wood, '.' empty (transparent).
        private static UnityEngine.Sprite CreatePlaceholderChest()
        {
            string[] rows = new string[]
            {
                "..############..",
                ".##++++++++++##.",
                "##++##++++##++##",
                "#++#..####..#++#",
                "#++#..####..#++#",
                "################",
                "#++++++####++++#",
                "#++++++#..#++++#",
                "#++++++#..#++++#",
                "#++++++####++++#",
                "#++++++++++++++#",
                "#++++++++++++++#",
                "#++++++++++++++#",
                "################",
            };
            // The grid is 16 cells wide and 14 tall, and every row must be as long as the first.
            int width = rows[0].Length;
            int height = rows.Length;
            UnityEngine.Texture2D texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.ARGB32, false);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Texture row 0 is the bottom, so y reads the strings from the last one
                    // upward; without this flip the chest would be drawn upside down.
                    char cell = rows[height - 1 - y][x];
                    UnityEngine.Color color =
                        cell == '#' ? UnityEngine.Color.white
                        : cell == '+' ? new UnityEngine.Color(0.72f, 0.72f, 0.72f, 1f)
                        : UnityEngine.Color.clear;
                    // Any character other than '#' or '+' is left transparent.
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            texture.filterMode = UnityEngine.FilterMode.Point;
            // At 1 pixel per unit, the sprite measures 16 by 14 units and pivots at its centre.
            return UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, width, height),
                new UnityEngine.Vector2(0.5f, 0.5f), 1f);
        }

        private static readonly CachedPngSprite chest = new CachedPngSprite(
            "chest.png",
            delegate { return CreatePlaceholderChest(); },
            "the chest is a generated placeholder");

        /// <summary>
        /// Unlike chest.png, picker.png is given no fallback.
        /// </summary>
        private static readonly CachedPngSprite picker = new CachedPngSprite("picker.png", null);
    }
}
