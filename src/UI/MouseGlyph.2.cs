using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using InControl;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Right-mouse-button glyph shown next to the "Description" hint on
    /// choice cards. Resolved from the game's own prompt atlas through
    /// GlyphService; the mod's shipped rmb.png is the fallback.
    /// </summary>
    public static class MouseGlyph
    {
        public const string RmbPngName = "rmb.png";

        /// <summary>Name-fragment the in-game prompt sheet contains.</summary>
        private const string PromptSheetNameFragment = "button_prompts";

        /// <summary>Cached sprite (found lazily on first use).</summary>
        private static Sprite rightButton;
        /// <summary>Where <see cref="rightButton"/> came from, for debugging.</summary>
        private static string source;
        /// <summary>Whether we already tried, so a missing texture is not re-scanned every frame.</summary>
        private static bool tried;
        private static string detail;

        /// <summary>
        /// The hint label's text when the glyph resolved; without a glyph the
        /// label reads "RMB  Description" instead.
        /// </summary>
        public const string HintText = "Description";

        public static Sprite RightButton
        {
            get
            {
                if (tried) return rightButton;
                tried = true;

                // 1. Ask the game first: GlyphService maps every PC button
                //    to its tile of the in-game prompt atlas.
                if (TryResolve(InControl.Mouse.RightButton,
                               out _, out _, out Sprite live, out string why) && live != null)
                {
                    rightButton = live;
                    source = "glyph-service";
                    detail = why;
                    Log.Debug("RMB glyph: " + why);
                    return rightButton;
                }

                // 2. Mod-shipped PNG (Assets\Sprites\rmb.png next to the DLL).
                detail = why;
                var loadedSprite = UiFactory.LoadPngSprite(RmbPngName);
                if (loadedSprite != null)
                {
                    rightButton = loadedSprite;
                    source = "png";
                    Log.Debug("RMB glyph: shipped " + RmbPngName + " (live lookup: " + why + ")");
                    return rightButton;
                }

                source = "none";
                Log.Warn("RMB glyph unavailable (" + why + "); the hint reads as text. " +
                         "Assets\\Sprites\\rmb.png is missing next to the mod DLL; reinstall the mod.");
                return null;
            }
        }

        /// <summary>Origin of the resolved sprite (logged by the doctor command).</summary>
        public static string Source { get { return source; } }

        /// <summary>
        /// Maps an InControl.Mouse button to (atlas index, TMP sprite asset)
        /// through the game's own GlyphService and the in-game prompt atlas.
        /// Exposed for diagnostics; the Description hint uses the result.
        /// </summary>
        public static bool TryResolve(InControl.Mouse button, out int index,
                                      out TMP_SpriteAsset asset, out Sprite sprite, out string why)
        {
            index = -1;
            asset = null;
            sprite = null;
            try
            {
                var glyphs = ServiceLocator.GetService<GlyphService>();
                if (glyphs == null)
                {
                    why = "GlyphService not registered yet";
                    return false;
                }
                var field = GameSurface.Field(typeof(GlyphService), "m_pcIcons");
                var icons = field != null ? field.GetValue(glyphs) as PCIconsScriptableObject : null;
                if (icons == null)
                {
                    why = "GlyphService.m_pcIcons is null";
                    return false;
                }
                if (!icons.TryGetValue(button, ref index))
                {
                    why = "no PC icon for " + button;
                    return false;
                }
                asset = FindPromptSpriteAsset();
                if (asset == null)
                {
                    why = "index " + index + " but no button-prompts TMP sprite asset loaded";
                    return false;
                }
                sprite = SpriteAt(asset, index);
                if (sprite == null)
                {
                    why = "index " + index + " out of range in " + asset.name;
                    return false;
                }
                why = button + " = <sprite=" + index + "> of " + asset.name + " (" + sprite.name + ")";
                return true;
            }
            catch (Exception e)
            {
                why = "lookup threw: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// The in-game prompt atlas: the TMP default asset when that is it,
        /// otherwise any loaded asset recognised as the prompt sheet; failing
        /// that, the default asset or the first loaded one.
        /// </summary>
        private static TMP_SpriteAsset FindPromptSpriteAsset()
        {
            var def = TMP_Settings.defaultSpriteAsset;
            if (def != null && IsPromptSheet(def)) return def;
            TMP_SpriteAsset firstAny = null;
            foreach (var a in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
            {
                if (a == null) continue;
                if (IsPromptSheet(a)) return a;
                if (firstAny == null) firstAny = a;
            }
            return def != null ? def : firstAny;
        }

        private static bool IsPromptSheet(TMP_SpriteAsset asset)
        {
            var tex = asset.spriteSheet;
            return (tex != null && tex.name != null &&
                    tex.name.ToLowerInvariant().Contains(PromptSheetNameFragment)) ||
                   (asset.name != null &&
                    asset.name.ToLowerInvariant().Contains(PromptSheetNameFragment));
        }

        /// <summary>
        /// Sprite of a sheet tile: the TMP_Sprite entry when present,
        /// otherwise the glyph's sprite, otherwise a sprite cut from the
        /// sheet texture by the glyph's rect. Not cached; callers cache the pick.
        /// </summary>
        private static Sprite SpriteAt(TMP_SpriteAsset asset, int index)
        {
            if (asset.spriteInfoList != null && index >= 0 && index < asset.spriteInfoList.Count)
            {
                var item = asset.spriteInfoList[index];
                if (item != null && item.sprite != null) return item.sprite;
            }
            var table = asset.spriteCharacterTable;
            if (table != null && index >= 0 && index < table.Count)
            {
                var ch = table[index] != null ? table[index].glyph as TMP_SpriteGlyph : null;
                if (ch != null)
                {
                    if (ch.sprite != null) return ch.sprite;
                    var tex = asset.spriteSheet as Texture2D;
                    if (tex != null)
                    {
                        var r = ch.glyphRect;
                        var rect = new Rect(r.x, r.y, r.width, r.height);
                        var s = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f);
                        s.name = asset.name + "_" + index;
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>Puts the glyph next to the text on a level card.</summary>
        public static void ApplyRmbHint(CardChoice choice)
        {
            if (choice == null) return;
            var sprite = RightButton;
            choice.BottomLabel = sprite != null ? HintText : "RMB  Description";
            choice.BottomLabelColor = null;
            choice.BottomLabelIcon = sprite;
            choice.BottomLabelIconColor = Color.white;
            choice.BottomLabelIconLeading = true;
        }

        /// <summary>Puts the glyph next to the text inside an item slot.</summary>
        public static void ApplyRmbHint(ItemChoice choice)
        {
            if (choice == null) return;
            var sprite = RightButton;
            choice.BottomLabel = sprite != null ? HintText : "RMB  Description";
            choice.BottomLabelColor = null;
            choice.BottomLabelIcon = sprite;
            choice.BottomLabelIconColor = Color.white;
            choice.BottomLabelIconLeading = true;
        }

        /// <summary>Diagnostics view used by the control server.</summary>
        public static Dictionary<string, object> Status()
        {
            var sprite = RightButton;
            return new Dictionary<string, object>
            {
                { "source", source },
                { "sprite", sprite != null ? sprite.name : null },
                { "spriteSize", sprite != null ? ((int)sprite.rect.width) + "x" + ((int)sprite.rect.height) : null },
                { "detail", detail },
            };
        }
    }
}
