/*
 * Builds the mod's menu buttons by cloning the game's campaign button and then relabelling,
 * resizing and restyling the clones. The first live campaign button found is also copied into a
 * hidden holder that survives scene loads. Clones fall back to that copy when the live button
 * cannot be found. Width fitting, coin placement and dimming all work on the clone's TextMeshPro
 * label and its RectTransform children. A child named "Coin" marks a button as one that shows a
 * coin.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public static class MenuButtons
    {
        /// <summary>
        /// GameObject.Find returns only active objects, so this lookup yields null while the
        /// campaign button is deactivated.
        /// </summary>
        private const string CampaignButtonPath = "Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton";

        private static TMP_FontAsset menuFont;
        private static bool menuFontFromThisScene;
        /// <summary>
        /// Hidden copy kept across scenes; CloneMenuButton uses it as the source when the live
        /// button is not found.
        /// </summary>
        private static GameObject buttonTemplate;

        // Horizontal padding around a fitted button label.
        public const float MenuButtonLabelPadding = 56f;
        public const float MenuButtonMinWidth = 96f;

        public const float MenuCoinSize = 34f;
        public const float MenuCoinGap = 10f;
        public const float DisabledAlpha = 0.35f;

        public static Button GetCampaignButton()
        {
            GameObject go = GameObject.Find(CampaignButtonPath);
            Button button = go != null ? go.GetComponent<Button>() : null;
            // The template is taken only once, from the first live button found.
            if (button != null && buttonTemplate == null)
            {
                CacheButtonTemplate(button);
            }
            return button;
        }

        /// <summary>Call when the customize scene reloads: the menu font must be read again from the new scene.</summary>
        public static void ResetSceneCache()
        {
            menuFontFromThisScene = false;
        }

        /// <summary>
        /// The campaign button is deactivated while campaigning and destroyed on scene
        /// reload, so keep a clone of it (hidden, in a dormant holder) that can always be
        /// cloned into a fresh menu.
        /// </summary>
        private static void CacheButtonTemplate(Button source)
        {
            GameObject holder = new GameObject("RoguelikeUiTemplates");
            // The holder is made inactive before the copy is created, so the copy stays inactive
            // in the hierarchy; DontDestroyOnLoad keeps both across scene loads.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            buttonTemplate = Object.Instantiate(source.gameObject, holder.transform);
            buttonTemplate.name = "CampaignButtonTemplate";
        }

        public static TMP_FontAsset GetMenuFont()
        {
            // The cached font is reused only until ResetSceneCache clears the flag. If the live
            // button is not found after that, the font from the earlier scene is returned
            // unchanged, or null if none was ever read.
            if (menuFontFromThisScene && menuFont != null) return menuFont;

            Button campaignButton = GetCampaignButton();
            if (campaignButton != null)
            {
                TextMeshProUGUI label = campaignButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null && label.font != null)
                {
                    menuFont = label.font;
                    menuFontFromThisScene = true;
                }
            }
            return menuFont;
        }

        /// <summary>Clone the game's button (it survives scene reloads) and repurpose it.</summary>
        public static Button CloneMenuButton(Transform parent, string name, string label, UnityAction onClick, Vector2 anchoredPos)
        {
            Button campaignButton = GetCampaignButton();
            // The live button is preferred; the stored template is used only when the live button
            // is not found.
            GameObject source = campaignButton != null ? campaignButton.gameObject : buttonTemplate;
            if (source == null) return null;

            GameObject go = Object.Instantiate(source, parent);
            go.name = name;

            RectTransform rect = go.GetComponent<RectTransform>();
            // Anchors and pivot are centred, so anchoredPos is an offset from the parent's centre.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPos;

            Button button = go.GetComponent<Button>();
            // Replacing the whole event drops every listener copied from the source, including
            // ones set up in the scene, so a click runs only onClick.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            // The source button may have been dimmed or disabled, and a clone inherits that state.
            button.interactable = true;

            SetLabel(go, label);
            return button;
        }

        public static void SetLabel(GameObject buttonObject, string label)
        {
            // When a LocalizeText is present, the label is handed to it through LocaleID with
            // Localized off, and the text component is not written directly.
            LocalizeText localized = buttonObject.GetComponentInChildren<LocalizeText>(true);
            if (localized != null)
            {
                localized.Localized = false;
                localized.LocaleID = label;
                return;
            }
            TextMeshProUGUI text = buttonObject.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null) text.text = label;
        }

        /// <summary>Widen the button to its label, re-stretching the art strips along with it.</summary>
        public static float FitButtonToLabel(Button button, float padding = MenuButtonLabelPadding, float extraWidth = 0f, float minWidth = MenuButtonMinWidth)
        {
            if (button == null) return -1f;
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label == null) return -1f;
            // ForceMeshUpdate makes preferredWidth reflect the text that was just set.
            label.ForceMeshUpdate();

            RectTransform rect = button.GetComponent<RectTransform>();
            // The old width is taken before resizing, so the loop below can recognise children
            // that spanned the old width.
            float baseWidth = rect.rect.width;
            // Example: a label 140 wide gives 140 + 56 = 196; with coin room, 196 + 44 = 240; a
            // label 20 wide gives 76, which is raised to the minimum 96.
            float width = Mathf.Max(minWidth, label.preferredWidth + padding + extraWidth);
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);

            // Child art strips that span the base width are stretched to the new width.
            for (int i = 0; i < rect.childCount; i++)
            {
                RectTransform child = rect.GetChild(i) as RectTransform;
                // Only children with a single horizontal anchor whose width is within 4 units of
                // the old button width are stretched. Already stretched children and smaller
                // pieces such as icons keep their layout.
                if (child == null || child.anchorMin.x != child.anchorMax.x) continue;
                if (Mathf.Abs(child.rect.width - baseWidth) >= 4f) continue;
                child.anchorMin = new Vector2(0f, child.anchorMin.y);
                child.anchorMax = new Vector2(1f, child.anchorMax.y);
                child.offsetMin = new Vector2(0f, child.offsetMin.y);
                child.offsetMax = new Vector2(0f, child.offsetMax.y);
            }

            RectTransform labelRect = label.rectTransform;
            // A label that is a direct child was already handled by the loop, so only a deeper
            // label is stretched here.
            if (labelRect.parent != rect && labelRect.anchorMin.x == labelRect.anchorMax.x && Mathf.Abs(labelRect.rect.width - baseWidth) < 4f)
            {
                labelRect.anchorMin = new Vector2(0f, labelRect.anchorMin.y);
                labelRect.anchorMax = new Vector2(1f, labelRect.anchorMax.y);
                labelRect.offsetMin = new Vector2(0f, labelRect.offsetMin.y);
                labelRect.offsetMax = new Vector2(0f, labelRect.offsetMax.y);
            }
            return width;
        }

        /// <summary>Like CloneMenuButton, but the label shifts left to make room for a coin icon.</summary>
        public static Button CloneMenuButtonWithCoin(Transform parent, string name, string label, UnityAction onClick, Vector2 anchoredPos)
        {
            Button button = CloneMenuButton(parent, name, label, onClick, anchoredPos);
            if (button == null) return null;

            // Without a coin sprite, the word GOLD is appended to the label and no coin space is
            // reserved.
            if (CoinHud.CoinSprite == null)
            {
                // No coin art: spell the currency out instead.
                SetLabel(button.gameObject, label + " GOLD");
                FitButtonToLabel(button);
                return button;
            }
            // Extra room is one coin plus its gap: 34 + 10 = 44 units.
            FitButtonToLabel(button, extraWidth: MenuCoinSize + MenuCoinGap);
            LayoutCoin(button);
            return button;
        }

        /// <summary>Change a coin button's label while an amount is shown.</summary>
        public static void RelabelCoinButton(Button button, string label)
        {
            if (button == null) return;
            // Whether a coin is shown depends on a child named "Coin" being present, and that
            // decides both the label suffix and the width.
            bool coinVisible = button.transform.Find("Coin") != null;
            SetLabel(button.gameObject, coinVisible ? label : label + " GOLD");
            FitButtonToLabel(button, extraWidth: coinVisible ? MenuCoinSize + MenuCoinGap : 0f);
            if (coinVisible) LayoutCoin(button);
        }

        private static void LayoutCoin(Button button)
        {
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            // Example on a 240-wide button: the label spans from 28 to 168, and the coin spans
            // from 178 to 212, which leaves a 10-unit gap between them and a 28-unit margin on the
            // right.
            float sideMargin = 28f;
            if (label != null)
            {
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = new Vector2(0f, labelRect.anchorMin.y);
                labelRect.anchorMax = new Vector2(1f, labelRect.anchorMax.y);
                labelRect.offsetMin = new Vector2(sideMargin, labelRect.offsetMin.y);
                labelRect.offsetMax = new Vector2(-(sideMargin + MenuCoinSize + MenuCoinGap), labelRect.offsetMax.y);
                label.alignment = TextAlignmentOptions.Center;
            }

            Transform coin = button.transform.Find("Coin");
            if (coin == null) coin = UiFactory.CreateCoinImage(button.transform, MenuCoinSize, new Vector2(1f, 0.5f)).transform;
            // The coin is made the last sibling so it draws over the other children.
            coin.SetAsLastSibling();
            RectTransform coinRect = coin.GetComponent<RectTransform>();
            coinRect.anchorMin = coinRect.anchorMax = new Vector2(1f, 0.5f);
            coinRect.pivot = new Vector2(1f, 0.5f);
            coinRect.anchoredPosition = new Vector2(-sideMargin, 0f);
            coinRect.sizeDelta = new Vector2(MenuCoinSize, MenuCoinSize);
        }

        public static void SetCoinVisible(Button button, bool visible)
        {
            if (button == null) return;
            Transform coin = button.transform.Find("Coin");
            if (coin != null) coin.gameObject.SetActive(visible);
        }

        /// <summary>Dim a menu button the way the game dims disabled ones: clicks off, art and label faded.</summary>
        public static void SetMenuButtonDimmed(Button button, bool dimmed)
        {
            if (button == null) return;
            button.interactable = !dimmed;
            // The label keeps its colour and only its alpha changes.
            float alpha = dimmed ? DisabledAlpha : 1f;
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                Color color = label.color;
                label.color = new Color(color.r, color.g, color.b, alpha);
            }
            Transform coin = button.transform.Find("Coin");
            if (coin != null)
            {
                Image image = coin.GetComponent<Image>();
                // The coin colour is rebuilt from CoinHud.IconColor rather than read back from the
                // image, so un-dimming restores the icon's full colour.
                Color color = CoinHud.IconColor;
                if (image != null) image.color = new Color(color.r, color.g, color.b, alpha);
            }
        }
    }
}
