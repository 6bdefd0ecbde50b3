using Landfall.TABS;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Coin readout styling for the panels: a coin sprite with the number left of it. The font,
    // colours, icon size and spacing are harvested from the game's live money HUD once a battle
    // has been loaded; until then defaults and a bundled coin PNG are used.
    public static class CoinHud
    {
        // Sprite of the first image with a sprite under the game's MoneyUI. Absent before the
        // first battle.
        private static Sprite harvestedCoin;
        // Number style harvested from the game's live MoneyUI text. Absent before the first battle.
        private static TMP_FontAsset harvestedFont;
        private static Material harvestedFontMaterial;
        private static float harvestedFontSize;
        private static bool harvestedColorValid;
        private static bool harvestedIconColorValid;
        private static Color harvestedColor = new Color(1f, 0.85f, 0.3f);
        private static Color harvestedIconColor = Color.white;
        // Icon tint used when no icon colour has been harvested.
        public static readonly Color HudIconTint = new Color(0.9254902f, 0.78039217f, 0f); // #ECC700
        private static float harvestedIconSize;
        // Gap between the amount text and the icon, measured on the harvested HUD.
        private static float harvestedGap;
        // Whether the harvested icon sits to the right of the harvested text.
        private static bool harvestedIconAfterText = true;
        private static bool harvested;

        public const float DefaultIconSize = 44f;
        public const float DefaultGap = 8f;
        // Fallback coin image: Assets\Sprites\Icon_Money1.png.
        public const string CoinPngName = "Icon_Money1.png";

        private static Sprite cachedSprite;
        private static string cachedSource;
        private static bool triedFallbacks;

        public static Color TextColor =>
            harvestedColorValid ? harvestedColor : new Color(1f, 0.85f, 0.3f); // #FFD84D

        public static TMP_FontAsset Font => harvestedFont;
        public static bool IsHarvested => harvestedCoin != null;
        public static Color IconColor => harvestedIconColorValid ? harvestedIconColor : HudIconTint;
        public static Material FontMaterial => harvestedFontMaterial;
        public static float HarvestedFontSize => harvestedFontSize;

        public static bool IconAfterText => harvestedIconAfterText;

        public static float IconSize =>
            harvestedIconSize >= 16f && harvestedIconSize <= 120f ? harvestedIconSize : DefaultIconSize;

        public static float Gap => harvestedGap >= 0f && harvestedGap <= 40f && harvested ? harvestedGap : DefaultGap;

        // The harvested coin sprite when available, else the coin PNG, else null (the label
        // shows its number alone). Switches to the harvested sprite whenever it appears.
        public static Sprite CoinSprite
        {
            get
            {
                if (harvestedCoin != null && cachedSource != "battle-hud")
                {
                    cachedSprite = harvestedCoin;
                    cachedSource = "battle-hud";
                }
                if (cachedSprite != null)
                {
                    return cachedSprite;
                }
                if (triedFallbacks)
                {
                    return null;
                }
                triedFallbacks = true;
                Sprite png = UiFactory.LoadPngSprite(CoinPngName);
                if (png != null)
                {
                    cachedSprite = png;
                    cachedSource = "png";
                    return cachedSprite;
                }
                Log.Warn("Assets\\Sprites\\" + CoinPngName + " missing; the gold label shows the number without a coin. " +
                         "Dump it with GET /dev/dump-sprite?name=Icon_Money1&out=<repo>\\Assets\\Sprites\\" + CoinPngName);
                cachedSource = "none";
                return null;
            }
        }

        public static string CoinSource => cachedSource;

        // Pull the game's own coin font, colour and icon from the live HUD once. Retries each
        // frame for up to 900 frames; harvests nothing before a battle.
        public static System.Collections.IEnumerator HarvestFromBattle()
        {
            if (harvested)
            {
                yield break;
            }
            for (int frame = 0; frame < 900 && !harvested; frame++)
            {
                MoneyUI money = null;
                try
                {
                    money = GameObject.FindObjectOfType<MoneyUI>();
                    if (money == null)
                    {
                        MoneyUI[] all = Resources.FindObjectsOfTypeAll<MoneyUI>();
                        if (all != null && all.Length > 0)
                        {
                            money = all[0];
                        }
                    }
                    if (money != null)
                    {
                        Harvest(money);
                    }
                }
                catch (Exception ex)
                {
                    harvested = true; // stop retrying a broken harvest
                    Log.Warn("Coin harvest failed: " + ex);
                }
                if (harvested)
                {
                    yield break;
                }
                yield return null;
            }
        }

        private static void Harvest(MoneyUI money)
        {
            TextMeshProUGUI text = money.moneyText;
            if (text != null)
            {
                harvestedFont = text.font;
                harvestedFontMaterial = text.fontSharedMaterial;
                harvestedFontSize = text.fontSize;
                harvestedColor = text.color;
                harvestedColorValid = true;
            }

            Image best = null;
            Image[] images = money.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                if (images[i] == null || images[i].sprite == null)
                {
                    continue;
                }
                best = images[i];
                break;
            }
            if (best != null)
            {
                harvestedCoin = best.sprite;
                cachedSprite = harvestedCoin;
                cachedSource = "battle-hud";
                harvestedIconColor = best.color;
                harvestedIconColorValid = true;
                RectTransform iconRect = best.rectTransform;
                harvestedIconSize = Mathf.Max(iconRect.rect.width, iconRect.rect.height);
                // Icon-to-text spacing and whether the icon follows the text, from the centres
                // of both in the HUD's local space; implausible gaps fall back to the default.
                if (text != null)
                {
                    RectTransform textRect = text.rectTransform;
                    float iconLeft = money.transform.InverseTransformPoint(iconRect.position).x;
                    float textLeft = money.transform.InverseTransformPoint(textRect.position).x;
                    harvestedIconAfterText = iconLeft >= textLeft;
                    harvestedGap = Mathf.Abs(iconLeft - textLeft) - (harvestedIconSize + textRect.rect.width) * 0.5f;
                    if (harvestedGap < 0f || harvestedGap > 40f)
                    {
                        harvestedGap = DefaultGap;
                    }
                }
            }

            harvested = true;
            Log.Debug("Coin HUD harvested (sprite=" + (harvestedCoin != null ? harvestedCoin.name : "none")
                + ", font=" + (harvestedFont != null ? harvestedFont.name : "none")
                + ", iconSize=" + harvestedIconSize + ", gap=" + harvestedGap + ")");
        }

        public static Dictionary<string, object> Status()
        {
            Sprite coin = CoinSprite;
            return new Dictionary<string, object>
            {
                { "harvested", harvested },
                { "source", cachedSource },
                { "sprite", coin != null ? coin.name : null },
                { "spriteSize", coin != null ? ((int)coin.rect.width) + "x" + ((int)coin.rect.height) : null },
                { "font", harvestedFont != null ? harvestedFont.name : null },
                { "fontSize", harvestedFontSize },
                { "color", harvestedColorValid ? ColorUtility.ToHtmlStringRGBA(harvestedColor) : null },
                { "iconColor", ColorUtility.ToHtmlStringRGBA(IconColor) },
                { "iconColorHarvested", harvestedIconColorValid },
                { "iconSize", IconSize },
                { "gap", Gap },
                { "iconAfterText", harvestedIconAfterText }
            };
        }
    }

    // A coin row anchored top-right: the number right-aligned, the coin sprite to its right.
    public class CoinLabel : MonoBehaviour
    {
        private const float TextWidth = 300f;
        private const float RowHeight = 60f;

        private TextMeshProUGUI text;

        public static CoinLabel Create(Transform overlayParent, int money)
        {
            if (overlayParent == null)
            {
                return null;
            }
            GameObject host = new GameObject("CoinLabel", typeof(RectTransform));
            host.transform.SetParent(overlayParent, false);
            RectTransform rect = host.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-40f, -30f);
            rect.sizeDelta = new Vector2(TextWidth + CoinHud.IconSize + CoinHud.Gap, RowHeight);

            CoinLabel label = host.AddComponent<CoinLabel>();
            label.Build();
            label.SetMoney(money);
            return label;
        }

        private void Build()
        {
            Sprite coin = CoinHud.CoinSprite;
            float iconSize = CoinHud.IconSize;
            float gap = CoinHud.Gap;

            // Text right-aligned, leaving room for the icon on the right when there is a sprite.
            text = UiFactory.CreateText(transform, "Amount", "0", 40f, Vector2.zero,
                new Vector2(TextWidth, RowHeight), TextAlignmentOptions.Right);
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = textRect.anchorMax = new Vector2(1f, 0.5f);
            textRect.pivot = new Vector2(1f, 0.5f);
            textRect.anchoredPosition = coin != null ? new Vector2(-(iconSize + gap), 0f) : Vector2.zero;
            text.color = CoinHud.TextColor;
            text.raycastTarget = false;
            if (CoinHud.Font != null)
            {
                text.font = CoinHud.Font;
                if (CoinHud.FontMaterial != null)
                {
                    text.fontSharedMaterial = CoinHud.FontMaterial;
                }
            }

            if (coin == null)
            {
                return;
            }

            // The coin sprite against the row's right edge, at the harvested (or default) size.
            GameObject iconHost = new GameObject("Coin", typeof(RectTransform), typeof(Image));
            iconHost.transform.SetParent(transform, false);
            RectTransform iconRect = iconHost.GetComponent<RectTransform>();
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, 0.5f);
            iconRect.pivot = new Vector2(1f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);
            Image icon = iconHost.GetComponent<Image>();
            icon.sprite = coin;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = CoinHud.IconColor;
        }

        public void SetMoney(int money)
        {
            if (text != null)
            {
                text.text = money.ToString();
            }
        }
    }
}
