/*
 * Shows one item choice as a spinning 3D model inside a card-sized box, with a name above it, an
 * optional description and an optional bottom hint label with an icon below it. SetupItem runs
 * Build through TrySetup. Build instantiates and fits the model, places the labels, frames the rig
 * and builds the hit area and shadow. Each frame, Animate spins the model, moves three fade values
 * toward their targets and calls ApplySilhouette only when one of them changed. Right-clicking
 * toggles the description, which also fades the model to full silhouette. Cleanup releases the rig
 * and the gold dressing and drops every reference.
 */
using System;
using TMPro;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public class ItemView3D : RigViewBase
    {
        private ItemChoice choice;
        private TextMeshPro nameText;
        private TextMeshPro descriptionText;
        private Transform modelRoot;
        private Transform spinPivot;
        /// <summary>
        /// Holds world up expressed in ModelPivot's local space, so the idle spin turns about the
        /// vertical whatever pose the pivot has.
        /// </summary>
        private Vector3 spinAxisLocal = Vector3.up;

        /// <summary>
        /// Fades from 0 to 1 while the base silhouetteOn flag is set; ApplySilhouette caps its tint
        /// at 75%.
        /// </summary>
        private float shopSilhouetteT;
        private float centerLabelT;
        private TextMeshPro hintText;
        private SpriteRenderer hintIcon;
        /// <summary>
        /// These base colors are what Darken scales down as the description fades in.
        /// </summary>
        private Color hintTextBase = PreviewRig.LabelColor;
        private Color hintIconBase = Color.white;
        private Vector3 boxCenter;
        private Vector3 boxSize;
        /// <summary>
        /// Depth of the center label: FrontTiers steps in front of the card face, or in front of
        /// the model if it reaches further forward.
        /// </summary>
        private float frontZ;

        private bool descriptionOn;

        /// <summary>
        /// silhouetteT goes to 1 when the item is locked or the description is on; descriptionT
        /// goes to 1 only for the description.
        /// </summary>
        private float silhouetteT;
        private float descriptionT;
        private float outlineRadius;
        /// <summary>
        /// Forces the first Animate call to apply the silhouette state even though no fade value
        /// has moved yet.
        /// </summary>
        private bool silhouetteApplied;

        /// <summary>
        /// The glyph is set by a callback, so it can arrive after a hover began; OnHoverHeld
        /// compares against this to announce the hover again once.
        /// </summary>
        private Sprite announcedGlyph;

        private GoldMaterial gold;
        private GoldSparkles goldSparkles;

        /// <summary>
        /// Shared by all views; the requested flag means the glyph is asked for only once per
        /// process, even if the callback never runs.
        /// </summary>
        private static Sprite itemGlyph;
        private static bool itemGlyphRequested;
        private static bool goldMissingLogged;

        /// <summary>
        /// X fractions scale the box width and y fractions scale its height; tier counts multiply
        /// stepZ, which is 1% of the box height, to set depth offsets.
        /// </summary>
        private const float ModelFitFrac = 0.80f;
        private const float ModelDepthMaxFrac = 0.80f;
        private const float NameWidthFrac = 0.90f;
        private const float NameHeightFrac = 0.19f;
        private const float NameGapFrac = 0.03f;
        private const float DescriptionWidthFrac = 0.86f;
        private const float DescriptionHeightFrac = 0.50f;
        private const float DescriptionSizeCapFrac = 0.09f;
        private const float DescriptionTiers = 4;
        private const float FrontTiers = 5;
        private const float HintRectHeightFrac = 0.11f;
        private const float HintGapFrac = 0.03f;
        private const float HintSizeScale = 1.10f;
        private static readonly Color NameColor = Color.white;
        private static readonly Color SilhouetteColor = Color.black;
        private const float OutlineOffAt = 0.75f;
        private const float IdleSpinDegPerSec = 20f;
        private const float CenterLabelHeightFrac = 0.24f;

        public override Sprite FactionSprite => itemGlyph;

        public bool Locked => choice != null && choice.Locked;

        /// <summary>
        /// rtHeight and msaa go to rig.Frame; staged makes the rig use a stage before it allocates.
        /// The result is whatever TrySetup reports for Build.
        /// </summary>
        public bool SetupItem(ItemChoice itemChoice, RectTransform shadowParent,
            int rtHeight = 768, int msaa = 4, bool staged = false)
        {
            return TrySetup(() => Build(itemChoice, shadowParent, rtHeight, msaa, staged),
                "item", "; the item is not shown");
        }

        private static void EnsureItemGlyph()
        {
            if (itemGlyph != null || itemGlyphRequested) return;
            itemGlyphRequested = true;
            try
            {
                // Items() returns a function that takes a callback; the glyph is stored only when
                // that callback runs.
                DeckTabIcons.Items()(sprite => itemGlyph = sprite);
            }
            catch (Exception e)
            {
                // itemGlyphRequested stays true after a failure, so the request is not retried.
                Log.Warn("Item glyph (Potion Seller) unavailable: " + e.Message);
            }
        }

        private void Build(ItemChoice itemChoice, RectTransform shadowParent,
            int rtHeight, int msaa, bool staged)
        {
            choice = itemChoice;
            EnsureItemGlyph();
            rig = new PreviewRig(this);

            // Uses the same box size as Card3D, so item previews match the size of card previews.
            Vector3 boxSize = Card3D.PrefabBoundsSize;
            if (staged) rig.UseStage(boxSize, rtHeight, msaa);
            Vector3 rigBase = rig.Allocate("ItemRig_");
            Bounds cardBox = new Bounds(rigBase, boxSize);
            float cardFront = cardBox.min.z;
            float stepZ = boxSize.y * 0.01f;

            // A missing prefab throws; the exception leaves Build and reaches TrySetup.
            GameObject modelPrefab = choice.ModelPrefab != null ? choice.ModelPrefab() : null;
            if (modelPrefab == null)
                throw new Exception("item '" + choice.Label + "' has no model prefab");

            Transform pivot = new GameObject("ModelPivot").transform;
            pivot.SetParent(rig.AnimPivot, false);
            pivot.localRotation = PreviewRig.TablePose * Quaternion.Euler(choice.ModelEuler);
            spinPivot = new GameObject("SpinPivot").transform;
            spinPivot.SetParent(pivot, false);
            // Worked out before the model is added, from the pivot's table pose and the item's
            // ModelEuler.
            spinAxisLocal = Quaternion.Inverse(pivot.localRotation) * Vector3.up;
            modelRoot = ItemModels.InstantiateForPreview(modelPrefab, spinPivot, stripHands: true).transform;
            // The model must be fitted before its bounds are read for the label layout below.
            FitModel(modelRoot, pivot, rigBase, boxSize);
            boxCenter = rigBase;
            this.boxSize = boxSize;

            Bounds body = MeshBounds(modelRoot);
            // Half the horizontal diagonal is the furthest the spinning model can reach from its
            // center in x-z. For a model 0.6 wide and 0.8 deep that is 0.5, so cardFront moves
            // forward if the model could swing past the card face.
            float bodyExtent = 0.5f * Mathf.Sqrt(body.size.x * body.size.x + body.size.z * body.size.z);
            float frontmost = body.center.z - bodyExtent;
            if (frontmost < cardFront) cardFront = frontmost;
            float labelZ = body.max.z + stepZ;
            frontZ = cardFront - stepZ * FrontTiers;

            rig.PrepareRenderers(modelRoot, meshOnly: false);
            if (choice.Golden) DressGold();

            float overlayZ = labelZ;
            Transform overlay = rig.Overlay;
            // Size cap for the name text; the hint uses 1.10 times this cap.
            float p = boxSize.y * NameHeightFrac * 10f * 0.62f;
            Vector3 nameCenter = new Vector3(body.center.x, body.center.y, overlayZ);
            float nameH = boxSize.y * NameHeightFrac;
            // A locked item shows "?" instead of its label, and a null label becomes empty text.
            nameText = rig.AddText(overlay, "Name",
                choice.Locked ? "?" : (choice.Label ?? ""),
                NameColor, nameCenter, boxSize.x * NameWidthFrac, nameH,
                TextAlignmentOptions.Center, wrap: false, maxFontSize: p);
            // Puts the name's center above the model's top by the gap plus half the label height,
            // so its lower edge clears the model.
            Vector3 nameGround = new Vector3(body.center.x,
                body.max.y + boxSize.y * NameGapFrac + nameH * 0.5f, overlayZ);
            rig.AddSlideLabel(nameText.transform, nameGround, pulse: false,
                scaleCenter: default(Vector3), fade: true);

            if (!string.IsNullOrEmpty(choice.Description))
            {
                // Starts fully transparent at the box center, DescriptionTiers steps in front of
                // the card face; ApplySilhouette sets its alpha from descriptionT.
                descriptionText = rig.AddText(overlay, "Description", choice.Description,
                    new Color(1f, 1f, 1f, 0f),
                    new Vector3(rigBase.x, rigBase.y, cardFront - stepZ * DescriptionTiers),
                    boxSize.x * DescriptionWidthFrac, boxSize.y * DescriptionHeightFrac,
                    TextAlignmentOptions.Center, wrap: true,
                    maxFontSize: boxSize.y * DescriptionSizeCapFrac * 10f);
            }

            if (!string.IsNullOrEmpty(choice.BottomLabel))
            {
                float hrH = boxSize.y * HintRectHeightFrac;
                TextMeshPro hint = rig.AddText(overlay, "DeckCountLabel",
                    choice.BottomLabel,
                    choice.BottomLabelColor ?? PreviewRig.LabelColor,
                    nameCenter, boxSize.x, hrH, TextAlignmentOptions.Center,
                    wrap: false, maxFontSize: p * HintSizeScale);
                // Mirrors nameGround below the model's bottom. It is passed by ref so
                // AttachLabelIcon can adjust it before the slide label is added.
                Vector3 hintGround = new Vector3(body.center.x,
                    body.min.y - boxSize.y * HintGapFrac - hrH * 0.5f, overlayZ);
                hintText = hint;
                hintTextBase = choice.BottomLabelColor ?? PreviewRig.LabelColor;
                if (choice.BottomLabelIcon != null)
                {
                    hintIconBase = choice.BottomLabelIconColor ?? Color.white;
                    hintIcon = rig.AttachLabelIcon(hint, choice.BottomLabelIcon,
                        hintIconBase, choice.BottomLabelIconLeading, hrH,
                        ref hintGround, SilhouetteSec);
                }
                rig.AddSlideLabel(hint.transform, hintGround, pulse: false,
                    scaleCenter: default(Vector3), fade: true);
            }

            // Framing and the hit area come after all content exists. The outline radius is kept
            // so ApplySilhouette can shrink it from its full size.
            rig.Frame(cardBox, rtHeight, withTint: true, msaa);
            rig.BuildHitArea(rig.FullRect);
            rig.BuildShadow(shadowParent);
            if (rig.HasOutline) outlineRadius = rig.OutlineRadiusPx;
            // A locked item is silhouetted at once, so it never shows in color before Animate
            // runs.
            if (choice.Locked)
            {
                silhouetteT = 1f;
                ApplySilhouette();
            }
        }

        /// <summary>
        /// When the gold material can't be applied, the plain model stays and the warning is logged
        /// once per process.
        /// </summary>
        private void DressGold()
        {
            gold = GoldMaterial.Dress(modelRoot.gameObject, GoldMaterial.CrownPreset,
                out goldSparkles);
            if (gold != null || goldMissingLogged) return;
            goldMissingLogged = true;
            Log.Warn("Golden item '" + choice.Label
                + "': the gold material is not in the bundle; showing the plain model.");
        }

        /// <summary>
        /// Scales the model so the larger of its x and y extents is 80% of the box width, then caps
        /// its depth at 80% of the box height. With box 1.0×1.4 and a model 2×1×3, the first scale
        /// is 0.4; depth 1.2 exceeds 1.12, so the scale becomes about 0.373. The bounds are then
        /// measured again and the model is moved so their center lands on pos.
        /// </summary>
        private static void FitModel(Transform model, Transform pivot, Vector3 pos, Vector3 size)
        {
            Bounds b = MeshBounds(model);
            float footW = Mathf.Max(b.size.x, b.size.y);
            float scale = footW > 1e-5f ? size.x * ModelFitFrac / footW : 1f;
            if (b.size.z * scale > size.y * ModelDepthMaxFrac && b.size.z > 1e-5f)
                scale = size.y * ModelDepthMaxFrac / b.size.z;
            model.localScale *= scale;
            b = MeshBounds(model);
            model.position += pos - b.center;
        }

        /// <summary>
        /// World-space bounds of the active mesh and skinned-mesh renderers under root. Other
        /// renderer types are ignored, and if none qualify it throws, which fails the setup.
        /// </summary>
        private static Bounds MeshBounds(Transform root)
        {
            bool any = false;
            Bounds box = default(Bounds);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                if (!renderer.gameObject.activeInHierarchy) continue;
                if (!any) { box = renderer.bounds; any = true; }
                else box.Encapsulate(renderer.bounds);
            }
            if (!any) throw new Exception("model '" + root.name + "' has no mesh renderer");
            return box;
        }

        protected override void OnPointerLeft()
        {
            SetDescription(false);
        }

        protected override void OnRightClick()
        {
            SetDescription(!descriptionOn);
        }

        /// <summary>
        /// Does nothing when there is no description, so right-clicking an item without text never
        /// silhouettes it.
        /// </summary>
        public void SetDescription(bool on)
        {
            if (descriptionText == null) return;
            descriptionOn = on;
        }

        protected override bool CenterLabelBox(out Vector3 center, out float width, out float height)
        {
            height = boxSize.y * CenterLabelHeightFrac;
            width = boxSize.x * NameWidthFrac;
            // Uses the model's current bounds, which change as it spins, and the stored box center
            // once the model is gone.
            Vector3 body = modelRoot != null ? MeshBounds(modelRoot).center : boxCenter;
            center = new Vector3(body.x, body.y, frontZ);
            return true;
        }

        protected override void OnCenterLabelChanged()
        {
            ApplyCenterLabel();
        }

        private void ApplyCenterLabel()
        {
            SetCenterLabelAlpha(centerLabelT);
            if (rig != null) rig.Invalidate(0.5f);
        }

        /// <summary>
        /// Records the glyph shown at the hover edge, so OnHoverHeld raises the hover again only
        /// after the glyph changes.
        /// </summary>
        protected override void OnHoverEdge(bool isHovered)
        {
            SetLabelsShown(isHovered);
            announcedGlyph = FactionSprite;
        }

        protected override void OnHoverHeld()
        {
            if (announcedGlyph == FactionSprite) return;
            announcedGlyph = FactionSprite;
            RaiseHoverChanged(true);
        }

        protected override void Animate(float dt, float k, bool isHovered)
        {
            rig.Tick(k, isHovered, simulatedHover, Quaternion.identity, AnimationOwned);
            rig.TickLabels(k, 0f);
            if (gold != null) gold.Tick(dt);
            if (spinPivot != null)
            {
                // Based on unscaled time, so the spin ignores the time scale; at 20 degrees per
                // second one turn takes 18 seconds.
                spinPivot.localRotation = Quaternion.AngleAxis(
                    Mathf.Repeat(Time.unscaledTime * IdleSpinDegPerSec, 360f),
                    spinAxisLocal);
                rig.InvalidateNow(0.5f);
            }

            float prevSil = silhouetteT, prevShop = shopSilhouetteT, prevDesc = descriptionT;
            // Each fade moves by dt/SilhouetteSec, so a full change from 0 to 1 takes
            // SilhouetteSec seconds.
            silhouetteT = Mathf.MoveTowards(silhouetteT, (Locked || descriptionOn) ? 1f : 0f, dt / SilhouetteSec);
            shopSilhouetteT = Mathf.MoveTowards(shopSilhouetteT, silhouetteOn ? 1f : 0f, dt / SilhouetteSec);
            descriptionT = Mathf.MoveTowards(descriptionT, descriptionOn ? 1f : 0f, dt / SilhouetteSec);
            if (!silhouetteApplied || prevSil != silhouetteT || prevShop != shopSilhouetteT || prevDesc != descriptionT)
            {
                silhouetteApplied = true;
                ApplySilhouette();
                rig.Invalidate(0.5f);
            }

            // The center label shows only during the shop silhouette and hides while the
            // description is open.
            float centerTarget = (silhouetteOn && !descriptionOn) ? 1f : 0f;
            if (!Mathf.Approximately(centerLabelT, centerTarget))
            {
                centerLabelT = Mathf.MoveTowards(centerLabelT, centerTarget, dt / SilhouetteSec);
                ApplyCenterLabel();
            }
        }

        /// <summary>
        /// The tint is the larger of silhouetteT and 0.75×shopSilhouetteT. The outline shrinks as
        /// silhouetteT rises, and its stroke turns off from 0.75. Label colors darken as
        /// descriptionT rises, while the description's alpha follows descriptionT.
        /// </summary>
        private void ApplySilhouette()
        {
            if (rig.HasTint)
                rig.SetTint(Mathf.Max(silhouetteT, shopSilhouetteT * 0.75f), SilhouetteColor);
            if (rig.HasOutline)
            {
                rig.OutlineRadiusPx = outlineRadius * (1f - silhouetteT);
                rig.OutlineStroke = silhouetteT < OutlineOffAt;
            }
            rig.SetOutlineKeep(1f - shopSilhouetteT * 0.75f);
            float colorKeep = 1f - descriptionT;
            Darken(nameText, NameColor, colorKeep);
            Darken(hintText, hintTextBase, colorKeep);
            if (hintIcon != null)
                hintIcon.color = new Color(hintIconBase.r * colorKeep, hintIconBase.g * colorKeep,
                    hintIconBase.b * colorKeep, hintIcon.color.a);
            if (descriptionText != null)
                descriptionText.color = new Color(1f, 1f, 1f, descriptionT);
        }

        /// <summary>
        /// Scales only the RGB channels and keeps the text's current alpha.
        /// </summary>
        private static void Darken(TextMeshPro tmp, Color baseColor, float keep)
        {
            if (tmp == null) return;
            tmp.color = new Color(baseColor.r * keep, baseColor.g * keep, baseColor.b * keep,
                tmp.color.a);
        }

        protected override void Cleanup()
        {
            if (rig != null) rig.Cleanup();
            if (gold != null) gold.Destroy();
            gold = null;
            goldSparkles = null;
            nameText = null;
            descriptionText = null;
            centerText = null;
            centerIcon = null;
            modelRoot = null;
            hintText = null;
            hintIcon = null;
            spinPivot = null;
        }
    }
}
