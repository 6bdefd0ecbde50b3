/*
 * Builds Unity UI objects in code for overlay menus and hands each new object back for the caller
 * to position, fill and keep. Overlays come either as their own screen-space canvases
 * (CreateRootOverlay) or as children of the title screen's safe area (CreateOverlay). The control
 * builders mostly go through CreateText, CreateHitSquare, StyleRounded and Stretch, so one change
 * to those changes every button, row and field. The only shared state is read-only: the reference
 * resolution, the insets and gap, the backdrop colour, and the menu font and sprites taken from
 * other classes at build time.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Shared UI scaffolding for every roguelike overlay.
    public static class UiFactory
    {
        /// <summary>
        /// The design resolution every canvas scales from, so sizes and positions passed to these
        /// helpers are in 1920x1080 units.
        /// </summary>
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        /// <summary>
        /// Scene path looked up with GameObject.Find by CreateOverlay; all three segments must
        /// exist and be active for an overlay to be built.
        /// </summary>
        internal const string SafeSpacePath = "Canvas/TitleSafe/SafeSpace";
        public const float CornerInsetX = 40f;
        public const float CornerInsetY = 30f;
        /// <summary>
        /// Distance LayoutPair leaves between the centre line and each button, so two buttons end
        /// up 2 × PairButtonGap apart.
        /// </summary>
        public const float PairButtonGap = 20f;

        /// <summary>
        /// Dark blue-grey at 0.93 alpha, so the title behind an overlay shows through only faintly.
        /// </summary>
        private static readonly Color OverlayBackdropColor = new Color(0.04f, 0.05f, 0.1f, 0.93f);
        /// <summary>
        /// Inset of a number field's text area: 8 units left and right, 4 top and bottom.
        /// </summary>
        private static readonly Vector2 FieldTextInset = new Vector2(8f, 4f);

        private static Transform GetSafeSpace()
        {
            // GameObject.Find only returns active objects, so this yields null while any part of
            // the path is missing or inactive.
            var safeSpace = GameObject.Find(SafeSpacePath);
            return safeSpace != null ? safeSpace.transform : null;
        }

        // One place for the scaler settings every roguelike canvas shares. fitReference keeps the whole reference frame visible on
        // any other aspect ratio; backdropColor wires a raycast-target Backdrop child under the canvas.
        public static GameObject CreateRootOverlay(string name, int sortingOrder, Color? backdropColor = null, bool fitReference = false)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            // ScaleWithScreenSize makes the reference resolution the canvas's logical size,
            // whatever the window size.
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            // Example on a 2560x1080 screen: Expand uses the smaller ratio, min(1.33, 1) = 1, so
            // the canvas is 2560x1080 and the whole 1920x1080 frame fits. Blending width and
            // height at 0.5 gives a factor of about 1.155 instead, so the canvas is about 2217x935
            // and the reference frame is cut at the top and bottom.
            if (fitReference)
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            else
                scaler.matchWidthOrHeight = 0.5f;

            // Only canvases with a backdrop get a GraphicRaycaster, so a canvas built with a null
            // colour takes no pointer events unless the caller adds one.
            if (!backdropColor.HasValue)
                return root;
            root.AddComponent<GraphicRaycaster>();
            var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(root.transform, false);
            // Added as the first child, the backdrop draws behind everything parented later and
            // fills the whole canvas.
            Stretch(backdrop.GetComponent<RectTransform>());
            var image = backdrop.GetComponent<Image>();
            image.color = backdropColor.Value;
            // A raycast target across the full canvas swallows clicks aimed at anything drawn
            // under this canvas.
            image.raycastTarget = true;
            return root;
        }

        public static LowPolySurface AddEndScreenBackground(Transform parent)
        {
            return AddShaderSurface(parent, LowPolyTheme.EndScreenStyle(), "EndScreenShader");
        }

        public static LowPolySurface AddTimelineBackground(Transform parent)
        {
            return AddShaderSurface(parent, LowPolyTheme.TimelineStyle(), "TimelineShader");
        }

        /// <summary>
        /// Returns null when there is no parent, the style is off or has no material path, or the
        /// material can't be loaded, so callers must accept a missing background.
        /// </summary>
        private static LowPolySurface AddShaderSurface(Transform parent, LowPolyTheme.Style style, string name)
        {
            if (parent == null || !style.On || string.IsNullOrEmpty(style.MaterialPath)) return null;
            var material = CardAssets.MaterialAt(style.MaterialPath);
            if (material == null) return null;
            // The surface receives style.Settings.Clone() rather than style.Settings itself.
            var surface = LowPolySurface.Create(parent, material, style.Settings.Clone());
            if (surface != null) surface.name = name;
            return surface;
        }

        // A full-safe-area overlay drawn as the last child of the title's safe space, with a themed backdrop.
        public static GameObject CreateOverlay(string name)
        {
            // Returns null when the safe space isn't found; nothing is created in that case, so
            // callers must check the result.
            var safeSpace = GetSafeSpace();
            if (safeSpace == null) return null;

            var overlay = new GameObject(name, typeof(RectTransform));
            overlay.transform.SetParent(safeSpace, false);
            // Later siblings draw on top, so moving the overlay last puts it over everything
            // already in the safe space.
            overlay.transform.SetAsLastSibling();
            Stretch(overlay.GetComponent<RectTransform>());

            var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(overlay.transform, false);
            Stretch(backdrop.GetComponent<RectTransform>());
            var image = backdrop.GetComponent<Image>();
            image.color = OverlayBackdropColor;
            image.raycastTarget = true; // eat clicks so they don't reach the title behind the overlay
            // The themed background is attached to the backdrop's rect, so it sits below the
            // overlay's other children.
            LowPolyTheme.Attach(backdrop.GetComponent<RectTransform>(), LowPolyTheme.Slot.Background);

            return overlay;
        }

        /// <summary>
        /// Anchors fill the parent and zero offsets remove any margin, so the rect is always
        /// exactly the parent's size.
        /// </summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        // The roguelike coin icon, anchored and pivoted at the given point of its parent.
        public static Image CreateCoinImage(Transform parent, float size, Vector2 anchor)
        {
            var iconHolder = new GameObject("Coin", typeof(RectTransform), typeof(Image));
            iconHolder.transform.SetParent(parent, false);
            var iconRect = iconHolder.GetComponent<RectTransform>();
            // Anchor, anchor max and pivot share one point, so a zero anchoredPosition puts the
            // coin's matching edge on that point, e.g. (1, 0.5) puts its right edge on the
            // parent's right edge, centred vertically.
            iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = anchor;
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(size, size);
            var icon = iconHolder.GetComponent<Image>();
            icon.sprite = CoinHud.CoinSprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = CoinHud.IconColor;
            return icon;
        }

        // Amount text plus coin, right-aligned with `gap` between the digits and the coin. Without a sprite
        // the text sits flush right unless keepCoinSlot keeps the coin's room reserved anyway.
        public static TextMeshProUGUI CreateCoinAmount(RectTransform row, string amount, float fontSize, float iconSize, float gap, Color color, bool keepCoinSlot = false)
        {
            bool hasCoinSprite = CoinHud.CoinSprite != null;
            // Example: iconSize 32, gap 8 gives spread 40, so the text's right edge sits 40 units
            // left of the row's right edge, leaving 8 units of space and then the 32-unit coin.
            float spread = hasCoinSprite || keepCoinSlot ? iconSize + gap : 0f;
            // The text width always leaves out the icon and gap, even with no sprite: a 200x40 row
            // gives a 160x40 text box either way.
            var textSize = new Vector2(row.sizeDelta.x - iconSize - gap, row.sizeDelta.y);
            var text = CreateText(row, "Amount", amount, fontSize, Vector2.zero, textSize, TextAlignmentOptions.Right);
            var textRect = text.rectTransform;
            // Setting anchors and pivot to the right-middle point after CreateText makes the
            // negative x offset measure from the row's right edge.
            textRect.pivot = textRect.anchorMin = textRect.anchorMax = new Vector2(1f, 0.5f);
            textRect.anchoredPosition = new Vector2(-spread, 0f);
            text.color = color;
            // The coin is only created when the sprite exists; with keepCoinSlot and no sprite,
            // the space stays empty.
            if (hasCoinSprite)
                CreateCoinImage(row, iconSize, new Vector2(1f, 0.5f));
            return text;
        }

        // Centre-anchored TMP text in the menu font when one is available.
        public static TextMeshProUGUI CreateText(Transform parent, string name, string content, float fontSize,
                                                 Vector2 anchoredPos, Vector2 size,
                                                 TextAlignmentOptions alignment = TextAlignmentOptions.Center)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            // Anchors and pivot are at the parent's centre, so anchoredPos is an offset from the
            // centre and size is an absolute size that doesn't follow the parent.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;

            var text = go.GetComponent<TextMeshProUGUI>();
            var font = MenuButtons.GetMenuFont();
            // Without a menu font the component keeps the font TextMesh Pro assigns by default.
            if (font != null) text.font = font;
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = alignment;
            // Text never takes clicks, so a label over a button lets the click reach the button's
            // image.
            text.raycastTarget = false;
            return text;
        }

        public static Image CreateImage(Transform parent, string name, Sprite sprite, Color color,
                                        bool stretch = false, bool preserveAspect = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // When stretch is false the rect keeps its default anchors and size, and the caller
            // must place it.
            if (stretch)
                Stretch(go.GetComponent<RectTransform>());
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = preserveAspect;
            image.raycastTarget = false;
            image.color = color;
            return image;
        }

        // A sizeless, scaled holder at the given position, with a stretched shadow layer child.
        public static RectTransform CreateScaleHolder(Transform parent, string name, Vector2 position,
                                                      float scale, out RectTransform shadowLayer)
        {
            // With zero size and centred anchors the holder is just a pivot point: children are
            // placed relative to its centre, and localScale resizes them all together.
            var holder = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(parent, false);
            holder.anchorMin = holder.anchorMax = holder.pivot = new Vector2(0.5f, 0.5f);
            holder.sizeDelta = Vector2.zero;
            holder.anchoredPosition = position;
            holder.localScale = Vector3.one * scale;

            // Stretching to a zero-size holder gives the shadow layer zero size as well, pinned to
            // the holder's centre. As the first child, it draws below everything added to the
            // holder later.
            shadowLayer = new GameObject("ShadowLayer", typeof(RectTransform)).GetComponent<RectTransform>();
            shadowLayer.SetParent(holder, false);
            Stretch(shadowLayer);
            return holder;
        }

        // Vertical ScrollRect whose content, laid out by TLayout, is top-anchored and fitted to its
        // preferred height.
        public static RectTransform CreateScrollPanel<TLayout>(Transform parent, string name, Color color,
                float scrollSensitivity, out RectTransform content, out TLayout layout)
                where TLayout : LayoutGroup
        {
            // The panel is its own viewport: RectMask2D clips the content to the panel, and the
            // Image gives empty parts of the panel a raycast target so drags start anywhere on it.
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(RectMask2D));
            panel.transform.SetParent(parent, false);
            var panelRect = panel.GetComponent<RectTransform>();
            // The anchors fill the parent and zero offsets make the panel exactly the parent's
            // size.
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            panel.GetComponent<Image>().color = color;

            var contentGo = new GameObject("Content", typeof(RectTransform), typeof(TLayout), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(panel.transform, false);
            content = contentGo.GetComponent<RectTransform>();
            // Content is anchored to the top edge across the full width with a top pivot, so its
            // height grows downward and scrolling starts at the top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            layout = contentGo.GetComponent<TLayout>();
            var fitter = contentGo.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Height follows the layout's preferred size while width stays tied to the panel
            // through the anchors, so only vertical scrolling is ever needed.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = panel.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = panelRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at its ends with no elastic overshoot; when the content is
            // shorter than the panel it stays at the top.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = scrollSensitivity;
            return panelRect;
        }

        // Colour-tint transition on the given graphic: grey on highlight and press, white otherwise.
        public static void StyleIconButton(Button button, Graphic icon)
        {
            // The tint goes on the given graphic, not on the button's own background image, so a
            // coloured background keeps its colour.
            button.targetGraphic = icon;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            // Selected and disabled both stay white, so a button doesn't stay grey after a click
            // and a disabled button shows no tint.
            colors.selectedColor = Color.white;
            colors.disabledColor = Color.white;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        // A centred square icon, hidden until `loader` delivers its sprite, with an optional drop shadow.
        public static Image CreateIcon(Transform parent, string name, float size, Action<Action<Sprite>> loader, bool shadow = true)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Starts disabled so no empty white square shows before a sprite arrives; with a null
            // loader the icon stays hidden.
            image.enabled = false;
            if (shadow)
            {
                var dropShadow = go.AddComponent<Shadow>();
                dropShadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
                // The shadow colour is black at 0.55 alpha; the offset comes from
                // IconColumn.IconShadowOffset.
                dropShadow.effectDistance = IconColumn.IconShadowOffset;
            }
            // The loader may call back right away or later. Either way, the callback below is the
            // only place the sprite is set.
            loader?.Invoke(sprite =>
            {
                // Unity's == null is also true for a destroyed component, so a late callback after
                // the icon is gone does nothing, and a null sprite leaves the icon hidden.
                if (image == null || sprite == null)
                    return;
                image.sprite = sprite;
                image.enabled = true;
            });
            return image;
        }

        // A clickable icon on a hit square, tinted through the icon graphic.
        public static Button CreateIconButton(Transform parent, string name, Vector2 anchor, Vector2 anchoredPos,
                                              float size, Action<Action<Sprite>> loader, UnityAction onClick,
                                              Color? background = null, float cornerRadius = 0f, float iconSize = 0f,
                                              bool iconShadow = true)
        {
            var squareGo = CreateHitSquare(parent, name, anchor, anchoredPos, new Vector2(size, size), background, cornerRadius);
            // An iconSize of zero or less means two thirds of the square: a 90-unit button gets a
            // 59.4-unit icon.
            var icon = CreateIcon(squareGo.transform, "Icon", iconSize > 0f ? iconSize : size * 0.66f, loader, iconShadow);
            var button = squareGo.GetComponent<Button>();
            // The colour tint goes on the icon rather than the square, so hovering darkens only
            // the icon.
            StyleIconButton(button, icon);
            if (onClick != null)
                button.onClick.AddListener(onClick);
            return button;
        }

        // A hit square carrying a label; `tint` chooses the colour-tint transition over none.
        public static Button CreateTextButton(Transform parent, string name, string label, float fontSize,
                                              Vector2 anchor, Vector2 anchoredPos, Vector2 size, UnityAction onClick,
                                              bool tint, Color? background = null, float cornerRadius = 0f)
        {
            var squareGo = CreateHitSquare(parent, name, anchor, anchoredPos, size, background, cornerRadius);
            // The label gets the same size as the button and is centred on it, so its text is
            // aligned inside the whole hit area.
            var text = CreateText(squareGo.transform, "Label", label, fontSize, Vector2.zero, size,
                                  TextAlignmentOptions.Center);
            var button = squareGo.GetComponent<Button>();
            // With tint the label text darkens on hover and press; otherwise the button shows no
            // visual change at all.
            if (tint)
                StyleIconButton(button, text);
            else
                button.transition = Selectable.Transition.None;
            if (onClick != null)
                button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Shared base of icon and text buttons: the pivot is the anchor point, so anchoredPos
        /// moves the button's matching edge or corner relative to that point of the parent.
        /// </summary>
        private static GameObject CreateHitSquare(Transform parent, string name, Vector2 anchor, Vector2 anchoredPos,
                                                  Vector2 size, Color? background, float cornerRadius)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = anchoredPos;
            rect.sizeDelta = size;
            var image = go.GetComponent<Image>();
            if (background.HasValue)
                StyleRounded(image, background.Value, cornerRadius);
            else
                image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;
            return go;
        }

        /// <summary>
        /// Looks only among the button's direct children for the one named "Icon", as created by
        /// CreateIconButton; text buttons and other shapes return null.
        /// </summary>
        public static Image IconOf(Button button)
        {
            if (button == null) return null;
            var icon = button.transform.Find("Icon");
            return icon != null ? icon.GetComponent<Image>() : null;
        }

        public static void StyleRounded(Image image, Color color, float cornerRadius)
        {
            // When no rounded sprite is available, the image keeps its current sprite and type and
            // only the colour changes.
            var rounded = SpriteLoader.RoundedSprite();
            if (rounded != null)
            {
                image.sprite = rounded;
                image.type = Image.Type.Sliced;
                // A higher multiplier draws sliced borders smaller, so larger radii give larger
                // corners: radius 28 gives 2, while a radius of 1 or less is clamped and gives 56.
                image.pixelsPerUnitMultiplier = 56f / Mathf.Max(1f, cornerRadius);
            }
            image.color = color;
        }

        // Dot on a parent's top-right corner, hidden until SetNotificationDot shows it.
        public static Image AddNotificationDot(RectTransform parent, float size, float inset)
        {
            var go = new GameObject("NotificationDot", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The dot's centre sits inset units in from the top-right corner: with size 12 and
            // inset 6 the dot's edges sit exactly on the corner's edges.
            rect.anchoredPosition = new Vector2(-inset, -inset);
            rect.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            // Only the sprite is set here; the colour comes from SetNotificationDot each time it
            // is shown or hidden.
            image.sprite = TimelineIcons.Circle;
            image.raycastTarget = false;
            go.SetActive(false);
            return image;
        }

        // Show or hide a notification dot. Cheap flag edits only, no layout or texture work.
        public static void SetNotificationDot(Image dot, bool on, Color color)
        {
            if (dot == null) return;
            // The colour is set even when hiding, and SetActive is only called when the state
            // actually changes.
            dot.color = color;
            if (dot.gameObject.activeSelf != on)
                dot.gameObject.SetActive(on);
        }

        // A rounded, fixed-height row the caller splits into cells.
        public static RectTransform CreatePairRow(Transform parent, Color color, float cornerRadius, float height)
        {
            var rowGo = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            rowGo.transform.SetParent(parent, false);
            var rowImage = rowGo.GetComponent<Image>();
            StyleRounded(rowImage, color, cornerRadius);
            rowImage.raycastTarget = true;
            // Equal minimum and preferred heights make a parent layout group give the row exactly
            // this height; the width is left to the parent.
            var rowLayout = rowGo.GetComponent<LayoutElement>();
            rowLayout.minHeight = height;
            rowLayout.preferredHeight = height;
            return rowGo.GetComponent<RectTransform>();
        }

        public static RectTransform CreatePairCell(RectTransform row, int half)
        {
            var cellGo = new GameObject("Cell_" + half, typeof(RectTransform));
            cellGo.transform.SetParent(row, false);
            var cell = cellGo.GetComponent<RectTransform>();
            // Halves tile exactly.
            cell.anchorMin = new Vector2(half * 0.5f, 0f);
            cell.anchorMax = new Vector2((half + 1) * 0.5f, 1f);
            cell.offsetMin = cell.offsetMax = Vector2.zero;
            return cell;
        }

        // Settings number input with our own text components wired into the field. Built inactive and
        // activated once fully configured.
        public static TMP_InputField CreateNumberField(Transform parent, string name, Vector2 size, Vector2 anchor,
                                                       Vector2 anchoredPos, float fontSize, int characterLimit,
                                                       TMP_InputField.ContentType contentType, Color background,
                                                       float cornerRadius, string text, UnityAction<string> onEndEdit)
        {
            var fieldGo = new GameObject(name, typeof(RectTransform), typeof(Image));
            // Deactivated before anything is attached, so the TMP_InputField added later doesn't
            // run OnEnable until viewport, text and placeholder are all assigned at the end.
            fieldGo.SetActive(false);
            fieldGo.transform.SetParent(parent, false);
            var fieldRect = fieldGo.GetComponent<RectTransform>();
            fieldRect.anchorMin = fieldRect.anchorMax = fieldRect.pivot = anchor;
            fieldRect.anchoredPosition = anchoredPos;
            fieldRect.sizeDelta = size;
            var fieldImage = fieldGo.GetComponent<Image>();
            StyleRounded(fieldImage, background, cornerRadius);
            fieldImage.raycastTarget = true;

            var viewportGo = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            viewportGo.transform.SetParent(fieldGo.transform, false);
            var viewport = viewportGo.GetComponent<RectTransform>();
            Stretch(viewport);
            // Stretch first makes the viewport fill the field; these offsets then pull it 8 units
            // in from the sides and 4 from the top and bottom.
            viewport.offsetMin = FieldTextInset;
            viewport.offsetMax = -FieldTextInset;

            // Created before the text component, so typed text draws above the placeholder; the
            // "0" only shows while the field is empty.
            var placeholder = CreateFieldText(viewport, "Placeholder", "0", fontSize);
            placeholder.color = new Color(1f, 1f, 1f, 0.35f);
            var fieldText = CreateFieldText(viewport, "Text", "", fontSize);

            var field = fieldGo.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = fieldText;
            field.placeholder = placeholder;
            field.targetGraphic = fieldImage;
            field.transition = Selectable.Transition.None;
            field.contentType = contentType;
            field.characterLimit = characterLimit;
            var menuFont = MenuButtons.GetMenuFont();
            if (menuFont != null)
                field.fontAsset = menuFont;
            // The field's font and point size are pushed down to its text components, so the menu
            // font only replaces the default when one is found.
            field.pointSize = fontSize;
            field.customCaretColor = true;
            field.caretColor = Color.white;
            field.caretWidth = 2;
            field.selectionColor = new Color(1f, 1f, 1f, 0.35f);
            // Focusing selects the whole value, so typing replaces the number instead of adding to
            // it.
            field.onFocusSelectAll = true;
            // Rich text is off here and on both text components, so any markup typed in appears as
            // plain characters.
            field.richText = false;
            // The initial text is assigned before the listener is added, so the end-edit callback
            // is only wired for later edits.
            field.text = text;
            if (onEndEdit != null)
                field.onEndEdit.AddListener(onEndEdit);
            fieldGo.SetActive(true);
            return field;
        }

        private static TextMeshProUGUI CreateFieldText(RectTransform parent, string name, string content, float fontSize)
        {
            // Created with zero size and then stretched, so the text fills the inset viewport;
            // with wrapping off, a long value stays on one line.
            var text = CreateText(parent, name, content, fontSize, Vector2.zero, Vector2.zero);
            Stretch(text.rectTransform);
            text.enableWordWrapping = false;
            text.richText = false;
            return text;
        }

        // Places two buttons side by side around the centre with PairButtonGap beside each; a lone button is centred.
        public static void LayoutPair(Button left, Button right, float y)
        {
            // Either button may be null; then the other is centred, and nothing happens when both
            // are null.
            var leftRt = left != null ? left.GetComponent<RectTransform>() : null;
            var rightRt = right != null ? right.GetComponent<RectTransform>() : null;
            if (leftRt != null && rightRt != null)
            {
                // Assuming centred pivots, two 300-wide buttons get x = -170 and +170, leaving 40
                // units (2 × PairButtonGap) between their inner edges whatever their widths.
                leftRt.anchoredPosition = new Vector2(-(leftRt.sizeDelta.x * 0.5f + PairButtonGap), y);
                rightRt.anchoredPosition = new Vector2(rightRt.sizeDelta.x * 0.5f + PairButtonGap, y);
            }
            else if (leftRt != null)
                leftRt.anchoredPosition = new Vector2(0f, y);
            else if (rightRt != null)
                rightRt.anchoredPosition = new Vector2(0f, y);
        }
    }
}
