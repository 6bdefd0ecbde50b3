/*
 * Supplies the mod's menu icons: each one is read from a PNG through a shared CachedPngSprite,
 * with a generated magenta-and-black checkerboard as its fallback. Callers take either a loader,
 * which is a function that hands the sprite to a callback, or the sprite itself. The icons for
 * starting items, units, bonuses, unit bonuses and event order come from DeckTabIcons and
 * TimelineIcons rather than from PNG files.
 */
namespace RoguelikeMode.Roguelike.UI
{
    public static class ConfigIcons
    {
        public const string CogPngName = "cog.png";
        public const string RefreshPngName = "refresh.png";
        public const string ChevronPngName = "chevron.png";
        public const string MenuPngName = "menu.png";
        public const string ExitPngName = "exit.png";

        public const string ModifiersUnitName = "ZEUS";

        /// <summary>
        /// Each fallback gets its own placeholder name, which becomes the generated sprite's name,
        /// so a missing icon can be told apart from the others.
        /// </summary>
        private static readonly CachedPngSprite cog = Icon(CogPngName, "MissingCog");
        private static readonly CachedPngSprite refresh = Icon(RefreshPngName, "MissingRefresh");
        private static readonly CachedPngSprite chevron = Icon(ChevronPngName, "MissingChevron");
        private static readonly CachedPngSprite menu = Icon(MenuPngName, "MissingMenu");
        private static readonly CachedPngSprite exit = Icon(ExitPngName, "MissingExit");

        private static CachedPngSprite Icon(string pngName, string placeholderName)
        {
            return new CachedPngSprite(pngName,
                delegate { return MissingSprite(placeholderName); },
                "the config icons show a placeholder checkerboard");
        }

        public static System.Action<System.Action<UnityEngine.Sprite>> Cog() { return cog.Loader(); }
        public static System.Action<System.Action<UnityEngine.Sprite>> Refresh() { return refresh.Loader(); }
        public static System.Action<System.Action<UnityEngine.Sprite>> Menu() { return menu.Loader(); }
        public static System.Action<System.Action<UnityEngine.Sprite>> Exit() { return exit.Loader(); }
        public static System.Action<System.Action<UnityEngine.Sprite>> Chevron() { return chevron.Loader(); }

        public static UnityEngine.Sprite CogSprite() { return cog.Get(); }
        public static UnityEngine.Sprite RefreshSprite() { return refresh.Get(); }
        public static UnityEngine.Sprite ChevronSprite() { return chevron.Get(); }
        public static UnityEngine.Sprite MenuSprite() { return menu.Get(); }
        public static UnityEngine.Sprite ExitSprite() { return exit.Get(); }

        public static System.Action<System.Action<UnityEngine.Sprite>> StartingItems()
        {
            return DeckTabIcons.Items();
        }

        public static System.Action<System.Action<UnityEngine.Sprite>> StartingUnits()
        {
            return DeckTabIcons.Cards();
        }

        public static System.Action<System.Action<UnityEngine.Sprite>> StartingBonuses()
        {
            // The chest has no loader of its own, so this wraps the current TimelineIcons.Chest
            // sprite and hands it to the callback at once, synchronously.
            return delegate (System.Action<UnityEngine.Sprite> callback) { callback(TimelineIcons.Chest); };
        }

        public static System.Action<System.Action<UnityEngine.Sprite>> UnitBonuses()
        {
            // This can be null, because UnitLoader returns null when the content database or a
            // matching unit is missing.
            return TimelineIcons.UnitLoader(ModifiersUnitName);
        }

        public static System.Action<System.Action<UnityEngine.Sprite>> EventOrder()
        {
            return DeckTabIcons.Route();
        }

        private static UnityEngine.Sprite MissingSprite(string name)
        {
            // Splitting 64 pixels into 8-pixel squares gives an 8 by 8 board.
            int size = 64;
            UnityEngine.Texture2D texture = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            UnityEngine.Color32[] pixels = new UnityEngine.Color32[size * size];
            UnityEngine.Color32 magenta = new UnityEngine.Color32(255, 0, 255, 255);
            UnityEngine.Color32 black = new UnityEngine.Color32(0, 0, 0, 255);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // Example: pixel (0,0) sums to 0 and is magenta, (8,0) sums to 1 and is black,
                    // and (8,8) sums to 2 and is magenta again.
                    bool magentaSquare = ((column / 8 + row / 8) % 2) == 0;
                    pixels[row * size + column] = magentaSquare ? magenta : black;
                }
            }
            texture.SetPixels32(pixels);
            // Point filtering keeps the square edges sharp when scaled, and clamping stops edge
            // pixels wrapping in from the opposite side.
            texture.filterMode = UnityEngine.FilterMode.Point;
            texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            texture.Apply();

            // At 100 pixels per unit, the 64-pixel sprite is 0.64 units wide and pivots at its
            // centre.
            UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(
                texture, new UnityEngine.Rect(0f, 0f, size, size),
                new UnityEngine.Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }
    }
}
