/*
 * Holds static coin styling for the run overlay. HarvestFromBattle is a coroutine that polls for a
 * MoneyUI; when it finds one, Harvest copies the font, material, coin sprite, tint, icon size and
 * the icon-to-text gap into static fields. The public properties read these fields with range
 * checks and defaults, so they work before, during or without a capture. CoinSprite prefers the
 * captured sprite and otherwise loads the bundled PNG, trying only once. This state is never reset
 * here.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Landfall.TABS;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Captures the battle HUD's coin (MoneyUI) once: its sprite, font, icon tint,
    /// icon size and gap, so the run overlay shows the same coin in the same font.
    /// Falls back to a bundled PNG and defaults when the capture never lands.
    /// </summary>
    public static class CoinHud
    {
        private static Sprite harvestedCoin;
        private static TMP_FontAsset harvestedFont;
        private static Material harvestedFontMaterial;
        /// <summary>
        /// A separate flag is needed because a Color can't be null; until it is set, IconColor
        /// returns HudIconTint.
        /// </summary>
        private static bool harvestedIconColorValid;
        private static Color harvestedIconColor = Color.white;
        private static float harvestedIconSize;
        private static float harvestedGap = DefaultGap;
        /// <summary>
        /// Set when a capture completes or throws; while it is false, a new HarvestFromBattle call
        /// polls again and Gap ignores harvestedGap.
        /// </summary>
        private static bool harvested;

        /// <summary>The HUD coin's tint, used until a capture reads the real one.</summary>
        public static readonly Color HudIconTint = new Color(0.9254902f, 0.78039217f, 0f);

        public const float DefaultIconSize = 44f;
        private const float DefaultGap = 8f;

        /// <summary>Info text reads white; gain and spend amounts take the coin's tint.</summary>
        public static Color InfoColor { get { return Color.white; } }
        public static Color GainColor { get { return IconColor; } }
        public static Color SpendColor { get { return IconColor; } }
        public static string GainAmount(string amount) { return Tint(amount, GainColor); }
        public static string SpendAmount(string amount) { return Tint(amount, SpendColor); }
        private static string Tint(string text, Color color)
        {
            // ToHtmlStringRGB gives six hex digits without alpha, which forms a TextMeshPro
            // rich-text colour tag around the text.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        /// <summary>The battle HUD's coin font, or null before a capture.</summary>
        public static TMP_FontAsset Font { get { return harvestedFont; } }
        public static Color IconColor { get { return harvestedIconColorValid ? harvestedIconColor : HudIconTint; } }
        /// <summary>The battle HUD's coin font material, captured with the font.</summary>
        public static Material FontMaterial { get { return harvestedFontMaterial; } }

        /// <summary>The captured icon size when it is within 16-120, else the default.</summary>
        public static float IconSize { get { return harvestedIconSize >= 16f && harvestedIconSize <= 120f ? harvestedIconSize : DefaultIconSize; } }

        /// <summary>The captured icon-to-text gap when it is within 0-40, else the default.</summary>
        public static float Gap { get { return harvested && harvestedGap >= 0f && harvestedGap <= 40f ? harvestedGap : DefaultGap; } }

        private static Sprite cachedSprite;
        /// <summary>
        /// Records where cachedSprite came from, so that a captured sprite can replace a PNG loaded
        /// earlier.
        /// </summary>
        private static string cachedSource;

        /// <summary>Bundled coin icon used when no battle HUD sprite was captured.</summary>
        public const string CoinPngName = "Icon_Money1.png";

        /// <summary>The battle HUD's coin sprite first, then the bundled PNG.</summary>
        public static Sprite CoinSprite
        {
            get
            {
                // Checked on every read: if a capture lands after the PNG was loaded, the next
                // read switches to the battle HUD sprite.
                if (harvestedCoin != null && cachedSource != "battle-hud")
                {
                    cachedSprite = harvestedCoin;
                    cachedSource = "battle-hud";
                }
                if (cachedSprite != null) return cachedSprite;
                // The PNG load is attempted once; after a failed attempt every read returns null
                // until a capture arrives.
                if (triedFallbacks) return null;
                triedFallbacks = true;

                Sprite s = SpriteLoader.LoadPngSprite(CoinPngName);
                if (s != null)
                {
                    cachedSprite = s;
                    cachedSource = "png";
                    return cachedSprite;
                }
                Log.Warn("Coin icon " + CoinPngName + " is missing; gold shows without a coin. Reinstall the mod.");
                cachedSource = "none";
                return null;
            }
        }

        private static bool triedFallbacks;

        /// <summary>Polls for the battle HUD's MoneyUI and captures it once;
        /// later calls return immediately.</summary>
        public static IEnumerator HarvestFromBattle()
        {
            // Polling ends only when a capture succeeds or throws; if the frames run out,
            // harvested stays false and a later call polls again.
            if (harvested) yield break;

            // Poll every 10 frames for up to 900 frames.
            for (int frame = 0; frame < 900 && !harvested; frame += 10)
            {
                MoneyUI money = null;
                try
                {
                    money = Object.FindObjectOfType<MoneyUI>();
                    if (money == null)
                    {
                        // Also reach MoneyUI on inactive objects.
                        MoneyUI[] all = Resources.FindObjectsOfTypeAll<MoneyUI>();
                        if (all != null && all.Length != 0) money = all[0];
                    }

                    if (money != null) Harvest(money);
                }
                catch (System.Exception e)
                {
                    harvested = true; // failure is as sticky as success: one warning, then fallback forever
                    Log.Warn("Coin harvest failed: " + e);
                }

                if (harvested) yield break;
                // Waits ten frames between attempts, which gives 90 attempts in all.
                for (int i = 0; i < 10; i++) yield return null;
            }
        }

        private static void Harvest(MoneyUI money)
        {
            // moneyText may be null; in that case the font stays uncaptured and the gap is not
            // measured.
            TextMeshProUGUI text = money.moneyText;
            Image image = null;

            if (text != null)
            {
                harvestedFont = text.font;
                harvestedFontMaterial = text.fontSharedMaterial;
            }

            // Includes inactive children, and the first image that has a sprite is taken as the
            // coin.
            Image[] images = money.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                if (images[i] != null && images[i].sprite != null) { image = images[i]; break; }
            }
            if (image != null)
            {
                harvestedCoin = image.sprite;
                cachedSprite = harvestedCoin;
                cachedSource = "battle-hud";
                harvestedIconColor = image.color;
                harvestedIconColorValid = true;

                RectTransform iconRect = image.rectTransform;
                // The larger side becomes the icon size, and it is also used as the icon's width
                // in the gap below.
                harvestedIconSize = Mathf.Max(iconRect.rect.width, iconRect.rect.height);

                // Gap between the icon's and the text's edges, in MoneyUI's space.
                if (text != null)
                {
                    RectTransform textRect = text.rectTransform;
                    float iconX = money.transform.InverseTransformPoint(iconRect.position).x;
                    float textX = money.transform.InverseTransformPoint(textRect.position).x;
                    // The centre-to-centre distance minus both half-widths: an icon at x 0, text
                    // at x 100, icon size 44 and text width 120 give 100 - 82 = 18.
                    harvestedGap = Mathf.Abs(iconX - textX) - (harvestedIconSize + textRect.rect.width) * 0.5f;
                    // Default on a junk value.
                    if (harvestedGap < 0f || harvestedGap > 40f) harvestedGap = DefaultGap;
                }
            }

            // Set even when no text or image was found, so polling stops and those values keep
            // their defaults; with no text, harvestedGap stays at DefaultGap.
            harvested = true;
            Log.Debug("Coin HUD harvested (sprite=" + (harvestedCoin != null ? harvestedCoin.name : "none")
                + ", font=" + (harvestedFont != null ? harvestedFont.name : "none")
                + ", iconSize=" + harvestedIconSize + ", gap=" + harvestedGap + ")");
        }
    }
}
