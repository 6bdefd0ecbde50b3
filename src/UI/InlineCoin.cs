/*
 * Replaces each {coin} token in a TextMeshPro text with an invisible fixed-width character and
 * lays a coin Image over each one. Coin Images are found among the text's children by name and
 * reused across calls. Extra ones are created as needed, and any left unused are hidden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // `{coin}` inside a TextMeshProUGUI becomes the shared coin sprite, drawn inline as an Image child
    // placed over a transparent placeholder character.
    public static class InlineCoin
    {
        public const string Token = "{coin}";

        // Coin height as a multiple of the text's point size, so the coin tracks the text's own font size.
        private const float HeightEm = 0.85f;
        /// <summary>
        /// Width-to-height ratio used when the sprite's rect has zero height.
        /// </summary>
        private const float FallbackAspect = 1.5538461f;

        /// <summary>
        /// A match needs both this character and zero alpha, so ordinary visible O's are skipped.
        /// </summary>
        private const char Placeholder = 'O';
        private const string CoinName = "InlineCoin";

        public static void Apply(TextMeshProUGUI text, string content)
        {
            if (text == null)
            {
                return;
            }
            List<Image> coins = new List<Image>();
            foreach (Transform child in text.transform)
            {
                Image existing = child.GetComponent<Image>();
                if (existing != null && child.name == CoinName)
                {
                    coins.Add(existing);
                }
            }
            Sprite icon = CoinHud.CoinSprite;
            // Without tokens or without a sprite, every coin is hidden. With no sprite, each token
            // becomes the word gold.
            if (string.IsNullOrEmpty(content) || content.IndexOf(Token, StringComparison.Ordinal) < 0 || icon == null)
            {
                text.text = content == null ? "" : content.Replace(Token, icon == null ? "gold" : "");
                foreach (Image spare in coins)
                {
                    spare.gameObject.SetActive(false);
                }
                return;
            }
            float aspect = icon.rect.height > 0f ? icon.rect.width / icon.rect.height : FallbackAspect;
            float wideWidth = HeightEm * aspect;
            // mspace forces the placeholder to the coin's width in em, and alpha hides it: aspect
            // 2 gives 1.7em. Invariant culture keeps a decimal point in the tag.
            text.text = content.Replace(Token,
                "<alpha=#00><mspace=" + wideWidth.ToString("0.###", CultureInfo.InvariantCulture) + "em>" + Placeholder
                + "</mspace><alpha=#FF>");

            // The mesh is rebuilt now so characterInfo holds the placeholders' positions.
            text.ForceMeshUpdate();
            TMP_TextInfo textInfo = text.textInfo;
            float size = text.fontSize * HeightEm;
            int used = 0;
            for (int i = 0; i < textInfo.characterCount; i++)
            {
                TMP_CharacterInfo character = textInfo.characterInfo[i];
                if (character.character != Placeholder || character.color.a != 0)
                {
                    continue;
                }
                Image coin;
                if (used < coins.Count)
                {
                    coin = coins[used];
                }
                else
                {
                    coin = UiFactory.CreateCoinImage(text.transform, size, new Vector2(0.5f, 0.5f));
                    coin.name = CoinName;
                    coins.Add(coin);
                }
                used++;
                coin.gameObject.SetActive(true);
                coin.sprite = icon;
                coin.color = CoinHud.IconColor;
                RectTransform rt = coin.rectTransform;
                rt.sizeDelta = new Vector2(size * aspect, size);
                // Centre of the placeholder's quad in the text's local space.
                rt.localPosition = new Vector3((character.topLeft.x + character.bottomRight.x) * 0.5f,
                    (character.topLeft.y + character.bottomLeft.y) * 0.5f, 0f);
            }
            for (int spare = used; spare < coins.Count; spare++)
            {
                coins[spare].gameObject.SetActive(false);
            }
        }
    }
}
