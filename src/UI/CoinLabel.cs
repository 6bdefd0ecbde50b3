/*
 * Builds a top-right coin counter under the overlay. Create anchors and sizes the row, Build fills
 * it with a coin and a number through UiFactory using CoinHud's icon size, gap and font, and
 * SetMoney rewrites the number.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The coin count shown while a run is alive, on the run overlay and the
    /// screens it opens.
    /// </summary>
    public class CoinLabel : MonoBehaviour
    {
        private const float TextWidth = 300f;
        private const float RowHeight = 60f;
        private const float FontSize = 40f;

        private TextMeshProUGUI text;

        /// <summary>Top-right of the overlay. Returns null when there is no overlay
        /// to anchor to.</summary>
        public static CoinLabel Create(Transform overlayParent, int money)
        {
            if (overlayParent == null) return null;

            GameObject obj = new GameObject("CoinLabel", typeof(RectTransform));
            obj.transform.SetParent(overlayParent, false);
            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // A top-right anchor and pivot put the row's corner 40 units in from the right and 30
            // down from the top.
            rt.anchoredPosition = new Vector2(-40f, -30f);
            // The row is as wide as the text plus the coin and its gap.
            rt.sizeDelta = new Vector2(TextWidth + CoinHud.IconSize + CoinHud.Gap, RowHeight);

            CoinLabel label = obj.AddComponent<CoinLabel>();
            label.Build();
            // The text is built showing 0 and is then set to the real amount straight away.
            label.SetMoney(money);
            return label;
        }

        private void Build()
        {
            text = UiFactory.CreateCoinAmount((RectTransform)transform, "0", FontSize,
                CoinHud.IconSize, CoinHud.Gap, CoinHud.InfoColor, false);

            // Use the battle HUD's font when it was captured.
            if (CoinHud.Font != null)
            {
                // The font is swapped after creation, and the captured material is applied only
                // together with the captured font.
                text.font = CoinHud.Font;
                if (CoinHud.FontMaterial != null) text.fontSharedMaterial = CoinHud.FontMaterial;
            }
        }

        public void SetMoney(int money)
        {
            if (text != null) text.text = money.ToString();
        }
    }
}
