/*
 * Loads the mod's PNG sprites from Assets/Sprites under the plugin root. A missing file returns
 * null quietly, while a failed read logs a warning and returns null. The decoded texture gets its
 * fully transparent pixels recolored, then clamped wrapping and a filter mode, before it becomes a
 * 100 px-per-unit, centered sprite. The rounded panel sprite is loaded through a CachedPngSprite
 * with a 56 px border on every side.
 */
using System.IO;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // PNG readback for the mod's own themed sprites under Assets/Sprites/: bytes off disk,
    // a 100 px-per-unit Sprite with a centered pivot, optionally nine-sliced.
    public static class SpriteLoader
    {
        // How far from each corner the rounded panel sprite's nine-slice border reaches, px.
        public const float RoundedPngCornerPx = 56f;
        public const string RoundedPngName = "roundedsquare.png";

        public static Sprite LoadPngSprite(string fileName)
            => LoadPngSprite(fileName, Vector4.zero);

        // Nine-slices the sprite when border is nonzero (left, bottom, right, top in px).
        public static Sprite LoadPngSprite(string fileName, Vector4 border, bool crisp = false)
        {
            // A null plugin root falls back to an empty root, which leaves a relative path.
            string path = Path.Combine(PluginPaths.Root ?? "", Path.Combine("Assets", Path.Combine("Sprites", fileName)));
            if (!File.Exists(path)) return null;

            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (System.Exception ex)
            {
                Log.Warn("Assets\\Sprites\\" + fileName + " could not be read: " + ex.Message);
                return null;
            }

            // Mipmaps only when not crisp; LoadImage replaces the 2×2 size with the image's own.
            var tex = new Texture2D(2, 2, TextureFormat.ARGB32, !crisp);
            ImageConversion.LoadImage(tex, data);
            FloodTransparentPixels(tex);
            // Crisp sprites use bilinear filtering with no mipmaps; the rest blend between mip
            // levels.
            tex.filterMode = crisp ? FilterMode.Bilinear : FilterMode.Trilinear;
            // Clamping stops the filter from pulling in texels from the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "RoguelikeMode/" + Path.GetFileNameWithoutExtension(fileName);
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            sprite.name = tex.name;
            return sprite;
        }

        // width / height of a sprite's source pixels; 1 when there is no sprite to measure
        public static float SpriteAspect(Sprite sprite)
            => sprite != null && sprite.rect.height > 0f ? sprite.rect.width / sprite.rect.height : 1f;

        // Color hygiene. A PNG's transparent pixels often carry a black RGB, and filtering
        // blends that into the edges of the opaque texels as a dark band. So every transparent
        // pixel takes the color average of the opaque ones, with its alpha left at zero.
        public static void FloodTransparentPixels(Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            // Summed as long because 255 times the pixel count overflows an int past about 8.4
            // million pixels.
            long r = 0, g = 0, b = 0, count = 0;
            foreach (var p in pixels)
            {
                if (p.a == 0) continue;
                r += p.r;
                g += p.g;
                b += p.b;
                count += 1;
            }
            if (count == 0)
                // A fully transparent PNG draws as nothing, with or without flooding.
                return;
            // Two opaque pixels (200, 0, 0) and (100, 50, 0) give a flood color of (150, 25, 0)
            // with alpha 0.
            var flood = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), 0);
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a == 0) pixels[i] = flood;
            tex.SetPixels32(pixels);
            // Apply(true) uploads the pixels and rebuilds the mipmaps, so lower mip levels get the
            // flood color too.
            tex.Apply(true);
        }

        // ---- cached mod sprites -----------------------------------------------------------

        private static readonly CachedPngSprite rounded = new CachedPngSprite(
            RoundedPngName, null, "rounded panels are plain squares",
            new Vector4(RoundedPngCornerPx, RoundedPngCornerPx, RoundedPngCornerPx, RoundedPngCornerPx));

        // Nine-sliced rounded panel sprite.
        public static Sprite RoundedSprite() => rounded.Get();
    }
}
