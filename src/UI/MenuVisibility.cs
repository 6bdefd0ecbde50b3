/*
 * Hides the game's main menu while overlays are open and brings it back once the last one closes.
 * A Harmony prefix stops the game's interface state manager from reopening the menu during that
 * time. A reference count of open overlays decides when to hide, and a one-frame deferred check
 * decides when to restore. The badge component marks a dimmed, unclickable button with a red dot
 * and shows a speech bubble while the button is hovered or selected. All of the badge's pieces are
 * built from code-generated sprites.
 */
using System.Collections;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Keeps the custom-battle menu hidden and disabled while a recap or end screen
    /// is open, so its buttons can never be clicked through an overlay.
    /// </summary>
    public static class MenuVisibility
    {
        /// <summary>
        /// Number of overlays currently open; hiddenByUs records that this class closed the menu,
        /// so it reopens only what it closed.
        /// </summary>
        private static int openOverlays;
        private static bool hiddenByUs;

        /// <summary>Read by the InterfaceStateManager patch; never held permanently.</summary>
        public static bool SuppressStateManager
        {
            get { return hiddenByUs; }
        }

        public static void OnOverlayOpened()
        {
            openOverlays++;
            // Only the first overlay hides the menu; nested overlays only raise the count.
            if (openOverlays != 1) return;

            MainMenuButtons menu = MainMenuButtons.Instance;
            if (menu == null)
            {
                Log.Debug("MenuVisibility: no MainMenuButtons instance to hide.");
                return;
            }

            menu.Close();
            menu.DisableNavigation();
            // Set only once the menu was really closed; when no menu instance exists it stays
            // false, and Restore then reopens nothing.
            hiddenByUs = true;
        }

        public static void OnOverlayClosed()
        {
            openOverlays--;
            // Example: two opens raise the count to 2; the first close drops it to 1 and returns,
            // and the second close reaches 0 and restores. Extra closes that push the count below
            // zero are clamped back to zero.
            if (openOverlays > 0) return;
            openOverlays = 0;

            // Restore one frame later, once the game's own reload flow has had its
            // chance to keep the menu hidden.
            if (RoguelikeRunner.Instance != null)
            {
                // A static class cannot run coroutines, so the runner's MonoBehaviour hosts the
                // deferred restore; without a runner, the menu is restored at once.
                RoguelikeRunner.Instance.StartCoroutine(RestoreIfIdle());
            }
            else
            {
                Restore();
            }
        }

        private static IEnumerator RestoreIfIdle()
        {
            yield return null;
            Restore();
        }

        private static void Restore()
        {
            // Checked again after the frame: an overlay opened in the meantime, or a menu this
            // class never hid, both leave the menu alone.
            if (openOverlays > 0 || !hiddenByUs) return;
            hiddenByUs = false;

            MainMenuButtons menu = MainMenuButtons.Instance;
            if (menu == null) return;
            menu.EnableNavigation();
            menu.Open();
        }

        /// <summary>Scene reload recreates the GamepadUI flow, so the overlay invariant resets.</summary>
        public static void ResetForNewScene()
        {
            // Clears the count and flag without reopening anything, and makes the next GetMenuFont
            // read the font from the new scene.
            openOverlays = 0;
            hiddenByUs = false;
            MenuButtons.ResetSceneCache();
        }
    }

    /// <summary>
    /// GamepadUI's InterfaceStateManager keeps the active menu shown every frame, which
    /// undoes a manual Close() while an overlay such as the recap screen is open. Skip
    /// those frames entirely so the flow stays frozen and navigation never returns to the menu.
    /// </summary>
    [HarmonyPatch(typeof(UIStateManager.InterfaceStateManager), "Update")]
    internal static class InterfaceStateManagerFreezePatch
    {
        private static bool Prefix()
        {
            // A Harmony prefix that returns false skips the original Update, so the state manager
            // stays frozen while the menu is hidden here, a battle end screen is up, or the recap
            // is open.
            return !MenuVisibility.SuppressStateManager && !EndScreen.InBattle && !RecapScreen.IsOpen;
        }
    }

    /// <summary>
    /// Red "!" marker on a dimmed, clickless menu button. Selecting or hovering it
    /// brings a speech bubble out to the right that holds the "Assets Missing" hint.
    /// </summary>
    public class MissingAssetsBadge : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public const string HintText = "Assets Missing";
        private static readonly Color DotColor = new Color(0.9f, 0.22f, 0.21f, 1f);
        private const float DotSize = 34f;
        private const float DotGap = 14f;
        private const float BubbleGap = 10f;
        private const float BubbleHeight = 50f;
        private const float BubblePadX = 20f;
        private const float BubbleCorner = 14f;
        private const float TriangleWidth = 14f;
        private const float TriangleHeight = 22f;
        private const float HintFontSize = 26f;

        /// <summary>
        /// button is held for LateUpdate and label for Layout; the bubble shows while either
        /// hovered or selected is true.
        /// </summary>
        private Button button;
        private TextMeshProUGUI label;
        private RectTransform dot;
        private RectTransform bubble;
        private GameObject bubbleBody;
        private bool hovered;
        private bool selected;
        private Material hintMaterial;
        /// <summary>
        /// Texture size of the disc and rounded-panel sprites, whose corner radius is measured in
        /// pixels of this texture.
        /// </summary>
        private const int RoundedTexSize = 64;
        private const float RoundedCornerPx = 24f;

        public static MissingAssetsBadge Attach(Button button)
        {
            if (button == null) return null;
            MissingAssetsBadge existing = button.GetComponent<MissingAssetsBadge>();
            // Attaching twice returns the existing badge, so a button never gets two dots.
            if (existing != null) return existing;

            MissingAssetsBadge badge = button.gameObject.AddComponent<MissingAssetsBadge>();
            badge.button = button;

            // Same dimming the game applies to disabled menu buttons.
            badge.label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            // Dimming also turns interactable off, and LateUpdate keeps it off.
            MenuButtons.SetMenuButtonDimmed(button, true);

            badge.Build();
            return badge;
        }

        private void Build()
        {
            RectTransform self = (RectTransform)transform;

            // Two children, left to right: both sit just right of the label.
            dot = NewRect("MissingAssetsDot", self, self.pivot, new Vector2(0.5f, 0.5f));
            dot.sizeDelta = new Vector2(DotSize, DotSize);
            Image dotImage = dot.gameObject.AddComponent<Image>();
            dotImage.sprite = DiscSprite();
            dotImage.color = DotColor;
            // The dot is a raycast target, so pointing at it also reaches the button's hover
            // handlers; the triangle and panel are not raycast targets, so the bubble itself never
            // catches the pointer.
            dotImage.raycastTarget = true;
            TextMeshProUGUI mark = UiFactory.CreateText(dot, "Mark", "!", 28f, Vector2.zero, new Vector2(DotSize, DotSize), TextAlignmentOptions.Center);
            mark.color = Color.white;
            mark.fontStyle = FontStyles.Bold;

            // Own canvas sorted above the menu so the bubble draws on top.
            bubble = NewRect("MissingAssetsBubble", self, self.pivot, new Vector2(0f, 0.5f));
            Canvas overlayCanvas = bubble.gameObject.AddComponent<Canvas>();
            overlayCanvas.overrideSorting = true;
            Canvas parentCanvas = self.GetComponentInParent<Canvas>();
            // One above the root canvas order, or 1 when no parent canvas exists.
            overlayCanvas.sortingOrder = (parentCanvas != null ? parentCanvas.rootCanvas.sortingOrder : 0) + 1;

            RectTransform body = NewRect("Body", bubble, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            bubbleBody = body.gameObject;
            // The 600 width only gives room to measure the text; the text box is resized to
            // textWidth below.
            TextMeshProUGUI textMesh = UiFactory.CreateText(body, "Text", HintText, HintFontSize, Vector2.zero, new Vector2(600f, BubbleHeight), TextAlignmentOptions.Center);
            textMesh.color = Color.black;
            textMesh.enableWordWrapping = false;
            // Own material instance with the underlay turned off.
            hintMaterial = textMesh.fontMaterial;
            hintMaterial.DisableKeyword(ShaderUtilities.Keyword_Underlay);
            textMesh.ForceMeshUpdate();
            // Example: a preferred width of 171.3 rounds up to 172, and padding on both sides
            // makes it 212.
            float textWidth = Mathf.Ceil(textMesh.preferredWidth) + BubblePadX * 2f;

            RectTransform triangle = NewRect("Triangle", body, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            triangle.sizeDelta = new Vector2(TriangleWidth, TriangleHeight);
            Image triangleImage = triangle.gameObject.AddComponent<Image>();
            triangleImage.sprite = TriangleSprite();
            triangleImage.raycastTarget = false;

            // Panel slightly overlaps the triangle's wide edge so no seam shows.
            RectTransform panel = NewRect("Panel", body, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            // The panel starts at 13 rather than 14, so it overlaps the triangle by one unit.
            panel.anchoredPosition = new Vector2(TriangleWidth - 1f, 0f);
            panel.sizeDelta = new Vector2(textWidth, BubbleHeight);
            Image panelImage = panel.gameObject.AddComponent<Image>();
            panelImage.sprite = RoundedSprite();
            // A sliced sprite keeps the rounded corners unstretched at any panel width.
            panelImage.type = Image.Type.Sliced;
            panelImage.pixelsPerUnitMultiplier = 1.7142857f;
            panelImage.raycastTarget = false;

            RectTransform textRect = textMesh.rectTransform;
            textRect.SetParent(panel, false);
            Vector2 center;
            textRect.pivot = center = new Vector2(0.5f, 0.5f);
            textRect.anchorMin = textRect.anchorMax = center;
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = new Vector2(textWidth, BubbleHeight);

            // The body covers the triangle and the panel: 14 + 212 = 226 in the example above.
            body.sizeDelta = new Vector2(TriangleWidth + textWidth, BubbleHeight);

            // Only shows while hovered or selected.
            bubbleBody.SetActive(false);

            Layout();
        }

        private void Start()
        {
            // Placement is repeated when the component first runs, so label or size changes made
            // after Attach are taken into account.
            Layout();
        }

        /// <summary>Dot hugs the label's right edge plus one gap (so a coin shifts it too).</summary>
        private void Layout()
        {
            if (dot == null || bubble == null) return;
            RectTransform self = (RectTransform)transform;

            // The fallback is the button's right edge at pivot height, used when there is no label
            // or no measurable text.
            Vector2 anchor = new Vector2(self.rect.xMax, 0f);
            if (label != null)
            {
                label.ForceMeshUpdate();
                Bounds bounds = label.textBounds;
                // Empty text has zero-width bounds, so the fallback point is kept.
                if (bounds.size.x > 0f)
                {
                    // The right-middle of the text bounds goes from label space through world
                    // space into button space, so any offset of the label, such as coin room,
                    // moves the dot too.
                    Vector3 world = label.rectTransform.TransformPoint(new Vector3(bounds.max.x, bounds.center.y, 0f));
                    anchor = (Vector2)self.InverseTransformPoint(world);
                }
            }

            // The dot's pivot is its center, so it moves right by half its size.
            dot.anchoredPosition = new Vector2(anchor.x + DotGap + 17f, anchor.y);
            // Example with the label's edge at x = 100: the dot's centre is at 131, so its right
            // edge is at 148, and the bubble starts at 158, 10 units further on.
            bubble.anchoredPosition = new Vector2(anchor.x + DotGap + DotSize + BubbleGap, anchor.y);
        }

        private void LateUpdate()
        {
            // Keep the button itself unclickable even if something re-enables it.
            if (button != null && button.interactable) button.interactable = false;
        }

        public void OnPointerEnter(PointerEventData eventData) { hovered = true; Refresh(); }
        public void OnPointerExit(PointerEventData eventData) { hovered = false; Refresh(); }
        public void OnSelect(BaseEventData eventData) { selected = true; Refresh(); }
        public void OnDeselect(BaseEventData eventData) { selected = false; Refresh(); }

        /// <summary>
        /// Both flags are cleared so the bubble is hidden when the button is shown again.
        /// </summary>
        private void OnDisable() { hovered = selected = false; Refresh(); }

        private void Refresh()
        {
            if (bubbleBody != null) bubbleBody.SetActive(hovered || selected);
        }

        private void OnDestroy()
        {
            // The material instance created for the hint text is destroyed along with the badge.
            if (hintMaterial != null) Destroy(hintMaterial);
            hintMaterial = null;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 anchor, Vector2 pivot)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        private static Sprite DiscSprite()
        {
            // The dot uses a circle sprite of the shared texture size.
            return ProceduralSprites.Circle(RoundedTexSize, 100f);
        }

        private static Sprite RoundedSprite()
        {
            return ProceduralSprites.RoundedRect(RoundedTexSize, RoundedCornerPx, 100f);
        }

        /// <summary>Triangle that narrows towards the dot and widens into the bubble panel.</summary>
        private static Sprite TriangleSprite()
        {
            return ProceduralSprites.FromAlpha("badgeTriangle", 28, 44, Vector4.zero, delegate(int x, int y)
            {
                // Alpha fades in from the left: column 0 covers only about one pixel around the
                // centre row, and column 27 covers the full 44-pixel height.
                return Mathf.Clamp01((TriangleHeight * (x + 0.5f) / 28f) - Mathf.Abs(y + 0.5f - TriangleHeight) + .5f);
            }, 100f);
        }
    }
}
