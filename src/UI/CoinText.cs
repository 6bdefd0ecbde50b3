using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// A coin amount rendered as a right-aligned count immediately followed by the small coin
    /// sprite. The whole group (text AND coin) is re-centered around its measured width every time
    /// the text changes, so the "number-then-coin" pair always stays centered.
    /// </summary>
    public class CoinText : MonoBehaviour
    {
        /// <param name="textWidth">
        /// How wide the number field is before it would butt against the coin. The field's text is
        /// right-aligned, so a 1-digit count still hugs the coin while a longer count grows
        /// leftward. Default = the card bar column.
        /// </param>
        public static CoinText Create(Transform parent, string name, string content, float fontSize,
                                      Vector2 anchoredPos, float coinSize, float gap, float textWidth = 220f)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);

            var rt = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPos;

            float height = fontSize + 10f;
            rt.sizeDelta = new Vector2(textWidth + gap + coinSize, height);

            var hud = go.AddComponent<CoinText>();
            hud.group = go.GetComponent<CanvasGroup>();
            hud.coinSize = coinSize;
            hud.gap = gap;
            hud.textWidth = textWidth;

            // Number first, then the coin to its right. The field is right-aligned and pinned to
            // the container's left edge; Recenter shifts it so its right edge meets the coin.
            hud.text = UiFactory.CreateText(rt, "Amount", content, fontSize, Vector2.zero,
                new Vector2(textWidth, height), TextAlignmentOptions.MidlineRight);
            var textRt = hud.text.rectTransform;
            textRt.pivot = textRt.anchorMin = textRt.anchorMax = new Vector2(0f, 0.5f);
            textRt.anchoredPosition = Vector2.zero;
            hud.text.color = CoinHud.IconColor;
            hud.text.raycastTarget = false;

            // Same coin sprite as CoinHud.
            var sprite = CoinHud.CoinSprite;
            if (sprite != null)
            {
                var coinGo = new GameObject("Coin", typeof(RectTransform), typeof(Image));
                coinGo.transform.SetParent(rt, false);
                var coinRt = coinGo.GetComponent<RectTransform>();
                coinRt.pivot = coinRt.anchorMin = coinRt.anchorMax = new Vector2(1f, 0.5f);
                coinRt.anchoredPosition = Vector2.zero;
                coinRt.sizeDelta = new Vector2(coinSize, coinSize);
                hud.coin = coinGo.GetComponent<Image>();
                hud.coin.sprite = sprite;
                hud.coin.preserveAspect = true;
                hud.coin.raycastTarget = false;
                hud.coin.color = CoinHud.IconColor;
            }

            hud.Recenter();
            return hud;
        }

        private TextMeshProUGUI text;
        private Image coin;
        private CanvasGroup group;
        private float coinSize;
        private float gap;
        private float textWidth;

        /// <summary>Keeps the coin attached to the number's actual width. The number field is
        /// textWidth wide, but its glyphs only fill part of it, so the real glyph width
        /// (preferredWidth - re-run whenever the text changes) is measured, the number's right edge
        /// is parked against the coin, and the number+coin pair is centered in the container.</summary>
        private void Recenter()
        {
            if (text == null) return;
            // Force a re-layout so preferredWidth reflects the current string, not the
            // size left over from the previous one.
            text.ForceMeshUpdate();
            // Clamped to textWidth, the width of the field itself.
            float numberWidth = Mathf.Min(textWidth, text.preferredWidth);
            float coinW = coin != null ? gap + coinSize : 0f;
            float contentWidth = numberWidth + coinW;
            float containerW = ((RectTransform)transform).sizeDelta.x;
            text.rectTransform.anchoredPosition =
                new Vector2(containerW * 0.5f - contentWidth * 0.5f + numberWidth - textWidth, 0f);
            if (coin != null)
            {
                coin.rectTransform.anchoredPosition = new Vector2(contentWidth * 0.5f - containerW * 0.5f, 0f);
            }
        }

        public void SetText(string content)
        {
            if (text == null) return;
            text.text = content;
            Recenter();
        }

        public void SetAlpha(float alpha)
        {
            if (group != null) group.alpha = alpha;
        }

        public string Text => text != null ? text.text : null;
    }
}
