/*
 * Resolves one right-mouse-button sprite per session and puts it, with a hint word, on the bottom
 * label of choice cards. RightButton caches the result behind a tried flag. It first calls
 * TryResolve, which goes from the glyph service to the icon table, then an index, a prompt sprite
 * asset and finally a sprite, with each failed step setting a reason string. If that fails, it
 * loads a PNG through SpriteLoader. SetHint serves both card kinds and falls back to a text prefix
 * when no sprite exists. The lookup runs on the first hint applied, so it only sees assets already
 * loaded by then.
 */
using System;
using InControl;
using TMPro;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Mouse glyph for the "right-click for details" bottom hint on cards.
    //
    // Resolution order, first hit wins:
    //   1. The game's PC prompt icon index (GlyphService.m_pcIcons), looked up in a loaded button-prompts
    //      TMP sprite asset.
    //   2. rmb.png shipped next to the DLL.
    // If neither is available the hint label reads "RMB  <hint>" as plain text.
    public static class MouseGlyph
    {
        public const string RmbPngName = "rmb.png";
        private const string PromptSheetNameFragment = "button_prompts";

        private static Sprite rightButton;
        /// <summary>
        /// Set before resolving, so a failed lookup is never retried: a null result stays cached
        /// for the session even if GlyphService registers later.
        /// </summary>
        private static bool tried;

        public const string HintText = "Description";
        public const string DetailsHintText = "Details";

        // The RMB glyph for the bottom hints: the game's own icon when it can be found, else the shipped
        // rmb.png, else null (the "RMB" prefix added by SetHint then carries the hint).
        public static Sprite RightButton
        {
            get
            {
                if (tried)
                    return rightButton;
                tried = true;
                if (TryResolve(Mouse.RightButton, out int index, out TMP_SpriteAsset asset, out Sprite sprite, out string why) && sprite != null)
                {
                    rightButton = sprite;
                    Log.Debug("RMB glyph: " + why);
                    return rightButton;
                }
                // Shipped PNG, then null. The live lookup's reason stays in the log.
                Sprite shipped = SpriteLoader.LoadPngSprite(RmbPngName);
                if (shipped != null)
                {
                    rightButton = shipped;
                    Log.Debug("RMB glyph: shipped rmb.png (live lookup: " + why + ")");
                    return rightButton;
                }
                Log.Warn("RMB glyph unavailable (" + why + "); the hint reads as text. Reinstall the mod to restore rmb.png.");
                return null;
            }
        }

        // The sprite for an InControl mouse control, with a one-line "how we got it" for the log.
        static bool TryResolve(Mouse button, out int index, out TMP_SpriteAsset asset, out Sprite sprite, out string why)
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
                // m_pcIcons is read through a reflected field, and the null-conditional sends a
                // missing field into the "is null" branch below.
                var field = GameSurface.Field(typeof(GlyphService), "m_pcIcons");
                var icons = field?.GetValue(glyphs) as PCIconsScriptableObject;
                if (icons == null)
                {
                    why = "GlyphService.m_pcIcons is null";
                    return false;
                }
                // TryGetValue fills index by ref; the -1 preset stays in place when it returns
                // false.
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
                // The index is a position in the asset's tables, the same number a <sprite=N> tag
                // would use, as the success reason shows.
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
                // Any exception from reflection or asset access becomes a false result carrying
                // the message, so the getter moves on to the PNG.
                why = "lookup threw: " + e.Message;
                return false;
            }
        }

        // The TMP sprite asset that owns the button-prompts sheet: TMP's default sprite asset if it is the
        // prompt sheet; else a loaded asset that is; else the default asset; else any loaded asset.
        static TMP_SpriteAsset FindPromptSpriteAsset()
        {
            var def = TMP_Settings.defaultSpriteAsset;
            if (def != null && IsPromptSheet(def))
                return def;
            TMP_SpriteAsset first = null;
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. The first
            // prompt-sheet match returns at once, and the first other non-null asset is kept as
            // the last resort.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
            {
                if (candidate == null)
                    continue;
                if (IsPromptSheet(candidate))
                    return candidate;
                if (first == null)
                    first = candidate;
            }
            // Neither fallback is known to be the prompt sheet, so SpriteAt may then return a
            // sprite from another sheet, or null.
            return def != null ? def : first;
        }

        static bool IsPromptSheet(TMP_SpriteAsset asset)
        {
            Texture sheet = asset.spriteSheet;
            // Case-insensitive substring test on the texture name or the asset name; for example,
            // a texture named "Button_Prompts_PC" matches.
            return (sheet != null && sheet.name != null && sheet.name.ToLowerInvariant().Contains(PromptSheetNameFragment))
                || (asset.name != null && asset.name.ToLowerInvariant().Contains(PromptSheetNameFragment));
        }

        // The sprite at a table index, two ways: the asset's sprite-object table, then a character whose
        // glyph is a sprite glyph - from its own sprite, else cut out of the sheet by its glyph rect.
        static Sprite SpriteAt(TMP_SpriteAsset asset, int index)
        {
            // The spriteInfoList table is tried first. Its bounds check sends index -1, or one
            // past the end, on to the character table.
            if (asset.spriteInfoList != null && index >= 0 && index < asset.spriteInfoList.Count)
            {
                var info = asset.spriteInfoList[index];
                if (info != null && info.sprite != null)
                    return info.sprite;
            }
            var table = asset.spriteCharacterTable;
            if (table != null && index >= 0 && index < table.Count)
            {
                var ch = table[index] as TMP_SpriteCharacter;
                var glyph = ch == null ? null : ch.glyph as TMP_SpriteGlyph;
                if (glyph != null)
                {
                    if (glyph.sprite != null)
                        return glyph.sprite;
                    // The pattern match plus Unity's overloaded null check also rejects a
                    // destroyed texture.
                    if (asset.spriteSheet is Texture2D tex && tex != null)
                    {
                        var r = glyph.glyphRect;
                        // The glyph rect is in sheet pixels; the pivot is centred at 100 pixels
                        // per unit. A new Sprite is made on each call, but the getter's cache
                        // means this runs at most once.
                        var sprite = Sprite.Create(tex, new Rect(r.x, r.y, r.width, r.height), new Vector2(0.5f, 0.5f), 100f);
                        sprite.name = asset.name + "_" + index;
                        return sprite;
                    }
                }
            }
            return null;
        }

        // Sets the RMB glyph and the hint label on a card's bottom label.
        public static void ApplyRmbHint(CardChoice choice, string hint = HintText)
        {
            if (choice == null)
                return;
            // All five out parameters are always assigned, so every bottom-label field on the card
            // is overwritten.
            SetHint(hint, out choice.BottomLabel, out choice.BottomLabelColor,
                out choice.BottomLabelIcon, out choice.BottomLabelIconColor, out choice.BottomLabelIconLeading);
        }

        // Item cards: same hint with the default hint text.
        public static void ApplyRmbHint(ItemChoice choice)
        {
            if (choice == null)
                return;
            SetHint(HintText, out choice.BottomLabel, out choice.BottomLabelColor,
                out choice.BottomLabelIcon, out choice.BottomLabelIconColor, out choice.BottomLabelIconLeading);
        }

        static void SetHint(string hint, out string label, out Color? color,
            out Sprite icon, out Color? iconColor, out bool leading)
        {
            // The first call triggers resolution; later calls return the cached sprite or null.
            icon = RightButton;
            // No glyph anywhere: say it in plain text.
            label = icon != null ? hint : "RMB  " + hint;
            color = null;
            // A white tint leaves the sprite's own colours unchanged.
            iconColor = Color.white;
            leading = true;
        }

        [System.Diagnostics.Conditional("DEV")]
        static void Note(string from, string why) { }
    }
}
