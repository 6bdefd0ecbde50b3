/*
 * Makes and fills the flat level-select cards. CloneCardTemplate reads the level button template
 * from a private LevelSelector field by reflection on the scene's LevelSelection, copies it and
 * clears its click event. If no template is found, it hand-builds a card with "Label" and "Icon"
 * children. SetCardData fills either kind of card, using MapGrid when the card has one and the
 * named children otherwise. The remaining methods layer an overlay icon and corner badges on top.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public static class LegacyCard
    {
        /// <summary>
        /// The lookup is cached, and so is a null result, through the resolved flag.
        /// </summary>
        private static FieldInfo templateLevelButtonField;
        private static bool templateLevelButtonResolved;

        private static FieldInfo TemplateLevelButtonField
        {
            get
            {
                if (!templateLevelButtonResolved)
                {
                    templateLevelButtonField =
                        GameSurface.Field(typeof(LevelSelector), "m_templateLevelButton");
                    templateLevelButtonResolved = true;
                }
                return templateLevelButtonField;
            }
        }

        /// <summary>
        /// Returns an active card under parent; the template itself is never changed.
        /// </summary>
        public static GameObject CloneCardTemplate(Transform parent)
        {
            LevelSelection selection = UnityEngine.Object.FindObjectOfType<LevelSelection>();
            GameObject template = null;
            if (selection != null)
            {
                FieldInfo field = TemplateLevelButtonField;
                if (field != null) template = field.GetValue(selection) as GameObject;
            }
            if (template == null)
            {
                Log.Warn("Card template not found; falling back to hand-built card.");
                return CreateFallbackCard(parent);
            }
            GameObject card = UnityEngine.Object.Instantiate(template, parent);
            card.name = "RoguelikeCard";
            card.SetActive(true);
            Button oldButton = card.GetComponent<Button>();
            // Replacing the event drops every listener copied from the template, so only handlers
            // the caller adds will run.
            if (oldButton != null) oldButton.onClick = new Button.ButtonClickedEvent();
            return card;
        }

        /// <summary>
        /// The child names "Label" and "Icon" are the ones SetCardData looks up when the card has
        /// no MapGrid.
        /// </summary>
        private static GameObject CreateFallbackCard(Transform parent)
        {
            GameObject card = new GameObject("RoguelikeCardFallback",
                typeof(RectTransform), typeof(Image), typeof(Button));
            card.transform.SetParent(parent, false);
            Image bg = card.GetComponent<Image>();
            bg.color = new Color(0.15f, 0.17f, 0.25f, 1f);
            TextMeshProUGUI label = UiFactory.CreateText(card.transform, "Label", "",
                28f, new Vector2(0f, -80f), new Vector2(300f, 40f), TextAlignmentOptions.Center);
            label.name = "Label";
            GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(card.transform, false);
            RectTransform iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = new Vector2(0f, 20f);
            iconRect.sizeDelta = new Vector2(140f, 140f);
            return card;
        }

        public static Button SetCardData(GameObject card, Sprite icon, string label,
            bool localized, string hoverText)
        {
            MapGrid mapGrid = card.GetComponent<MapGrid>();
            if (mapGrid != null)
            {
                // An empty or null hoverText uses the MapGrid overload without hover text.
                if (string.IsNullOrEmpty(hoverText))
                    mapGrid.Setup(icon, label, localized);
                else
                    mapGrid.Setup(icon, label, localized, hoverText);
            }
            else
            {
                Transform labelTransform = card.transform.Find("Label");
                if (labelTransform != null)
                    labelTransform.GetComponent<TextMeshProUGUI>().text = label;
                Transform iconTransform = card.transform.Find("Icon");
                // A null icon leaves the current sprite in place.
                if (iconTransform != null && icon != null)
                    iconTransform.GetComponent<Image>().sprite = icon;
            }
            // Returns the card's Button so the caller can attach a click handler.
            return card.GetComponent<Button>();
        }

        /// <summary>
        /// Only cards with a MapGrid and its image change; hand-built cards keep their color.
        /// </summary>
        public static void DarkenCard(GameObject card)
        {
            MapGrid mapGrid = card.GetComponent<MapGrid>();
            if (mapGrid != null && mapGrid.m_Image != null)
                mapGrid.m_Image.color = new Color(0.13f, 0.15f, 0.23f, 1f);
        }

        /// <summary>
        /// A null sprite leaves the card unchanged. An existing "UnitIcon" child is reused, so
        /// repeated calls replace the sprite instead of stacking images.
        /// </summary>
        public static void SetOverlayIcon(GameObject card, Sprite sprite)
        {
            if (sprite == null) return;
            Transform overlay = card.transform.Find("UnitIcon");
            if (overlay == null)
            {
                GameObject go = new GameObject("UnitIcon",
                    typeof(RectTransform), typeof(Image));
                go.transform.SetParent(card.transform, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(0f, 14f);
                rt.sizeDelta = new Vector2(120f, 120f);
                overlay = go.transform;
            }
            Image image = overlay.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Turning off raycasting lets clicks pass through to the card's button.
            image.raycastTarget = false;
        }

        /// <summary>
        /// Each call adds a new badge in the top-right corner. Slots stack downward 48 px apart (a
        /// 42 px badge plus a 6 px gap), so slot 0 sits at y −6 and slot 1 at −54. Reusing a slot
        /// overlaps badges. The returned text can be updated later.
        /// </summary>
        public static TextMeshProUGUI AddCornerBadge(GameObject card, string content, int slot = 0)
        {
            GameObject badge = new GameObject("CornerBadge" + slot,
                typeof(RectTransform), typeof(Image));
            badge.transform.SetParent(card.transform, false);
            RectTransform rect = badge.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-6f, -6f - slot * 48f);
            rect.sizeDelta = new Vector2(110f, 42f);
            Image image = badge.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.65f);
            image.raycastTarget = false;
            TextMeshProUGUI text = UiFactory.CreateText(badge.transform, "BadgeText", content,
                24f, Vector2.zero, new Vector2(110f, 42f), TextAlignmentOptions.Center);
            text.color = CoinHud.InfoColor;
            return text;
        }
    }
}
