using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // A choice card drawn in 3D. The factory's card prefab is cloned onto a preview rig and
    // decorated with a raised faction icon, unit icon, name, cost badge and counter labels.
    // A description can be shown on the flipped back face. Hover, flip, spin, silhouette
    // and milestone effects are driven from Update.
    [DisallowMultipleComponent]
    public class Card3D : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ICardView
    {
        internal const int RigLayer = 22;
        internal const int RtHeight = 768;
        internal const float HoverScale = 1.06f;
        private const float IconCenterYFrac = 0.20f;           // unit icon center above the face center
        private const float IconSizeFrac = 0.40f;              // unit icon size relative to the face height
        private const float WideIconWidthFrac = 0.86f;         // wide icon width relative to the face width
        private const float NameCenterYFrac = -0.145f;         // name center below the face center
        private const float NameWidthFrac = 0.84f;             // name rect width relative to the face width
        private const float NameHeightFrac = 0.15f;            // name rect height relative to the face height
        private const float MultilineNameHeightFrac = 0.22f;   // taller name rect for wrapped labels
        private const float TextMaxSizeFrac = 0.62f;           // text rects auto-fit down from this cap
        private const float CostCenterYFrac = -0.34f;          // cost row center below the face center
        private const float CostHeightFrac = 0.19f;            // cost rect height relative to the face height
        private const float BadgeIconSizeFrac = 0.14f;         // cost row icon size relative to the face height
        private const float BadgeIconGapFrac = 0.025f;         // gap between cost row icons
        private const float BadgeRowMaxWidthFrac = 0.86f;      // cost row width cap, relative to the face width
        private const float SurfaceOffsetFrac = 0.010f;        // decal/label gap above the card surface, relative to card height
        private const float FrameTintStrength = 1f;            // 0 = stock frame, 1 = the choice's faction color
        private const float IconShadowAlpha = 0.55f;
        private const float CounterSizeScale = 1.1f;           // counter fonts, relative to the name font cap
        private const float CounterRectHeightFrac = 0.11f;     // counter label rect height, relative to the face height
        private const float FactionCountWidthFrac = 0.55f;     // faction count label width
        private const float DeckCountWidthFrac = 1f;            // deck counter label width
        private const float LabelInsetFrac = 0.03f;            // counter labels inset, relative to the face height
        private const float LabelGapFrac = 0.035f;             // counter labels' gap off the card edge
        private const float MilestoneBackdropScale = 0.7f;     // milestone tint, dimmed so text reads against it
        private const float MilestonePulsePeriodSec = 2.2f;    // breathing period of the milestone icon
        private const float MilestonePulseAmp = 0.06f;         // its scale swing
        internal const float SheenDurationSec = 0.35f;
        private const float FlipSec = 0.35f;                   // swing to the back and back again
        private const bool FlipStaysOnExit = false;            // mouse leave turns the card face-up again
        private const float BackTextWidthFrac = 0.84f;         // back description box width, relative to the face width
        private const float BackTextHeightFrac = 0.8f;         // back description box height, relative to the face height
        private const float BackTextCenterYFrac = 0f;          // back description vertically centered
        private const float BackTextSizeCapFrac = 0.10f;       // back description font cap per face height
        private const float BackTextTierMultiplier = 2f;       // the back text sits two surface tiers off the card
        private const float CenterLabelWidthFrac = 0.9f;       // center label box width (face width)
        private const float CenterLabelHeightFrac = 0.26f;     // center label box height (face height)
        private const float CenterLabelTierMultiplier = 3f;    // center label raised three surface tiers
        private const float SilhouetteSec = 0.25f;             // silhouette fade duration
        private const float ShopSilhouetteOpacity = 0.75f;     // silhouette tint strength

        private static readonly bool IconBackingEnabled = false;
        private static readonly Color IconBackingColor = new Color(0.13f, 0.15f, 0.23f, 1f);
        internal static readonly Color CostColor = new Color(1f, 0.85f, 0.3f);
        private static readonly Vector2 IconShadowOffsetFrac = new Vector2(0.008f, -0.01f);
        private static readonly Color CounterColor = PreviewRig.LabelColor;
        private static readonly Color MilestoneFallbackColor = new Color(0.45f, 1f, 0.5f);
        private static readonly Vector3 FlipAxis = Vector3.up;
        private static readonly Color BackColor = new Color(0.28f, 0.29f, 0.32f, 1f);
        private static readonly Color BackTextColor = Color.white;

        private PreviewRig rig;

        // World placement
        private Transform faceOverlay;                         // root the raised decorations hang from
        private Vector3 cardExtents;                           // half size of the card, local units
        private Bounds layoutFace;                             // world bounds of the card's "Card Background Material"
        private Vector3 diamondCenterWorld;                    // the faction icon's center, for the faction count label
        private bool hasDiamond;

        // Interaction
        private RectTransform rectTr;
        private Material sheenMat;
        private bool wasHovered;
        private Sprite factionSprite;                          // faction icon sprite, once loaded
        private float sheenStart = -1f;
        private float sheenPushed = 2f;
        private float sheenHold = -1f;

        // Own populated state (see ICardView)
        private bool hovered;
        private bool simulatedHover;
        private bool milestoneChoice;                          // built from a milestone choice
        private bool milestoneForced;                          // milestone look forced from the console
        private bool milestoneHover;
        private float milestoneT;
        private float milestonePulse;
        private Color milestoneColor = MilestoneFallbackColor;
        private SpriteRenderer factionIconSr;                  // for the milestone icon recolor + pulse
        private Transform factionIconShadowTr;
        private Vector3 factionIconFitScale = Vector3.one;     // the icon's fitted scale, which the pulse multiplies
        private Vector3 factionIconShadowFitScale = Vector3.one;
        private TextMeshPro factionCountLabel;                 // recolored, not pulsed
        private TextMeshPro deckCountLabel;                    // UpdateCounters rewrites it
        private string bottomLabelText;                        // the deck counter text
        private Color? choiceFactionColor;
        private Material frameMat;                             // the tinted "Card Frame Material"
        private readonly List<KeyValuePair<TextMeshPro, Color>> frontTexts = new List<KeyValuePair<TextMeshPro, Color>>();
        private readonly List<KeyValuePair<SpriteRenderer, Color>> frontSprites = new List<KeyValuePair<SpriteRenderer, Color>>();

        // Silhouette and center label state
        private bool silhouetteOn;
        private float silhouetteT;
        private bool silhouetteApplied;                        // silhouette still showing after the last update
        private float faceSurfaceZ;
        private float faceTier;
        private Color centerColor = Color.white;
        private Color centerIconColor = Color.white;
        private TextMeshPro centerText;
        private SpriteRenderer centerIcon;

        // Description back face
        private bool flipTarget;
        private float flipT;
        private bool canFlip;
        private bool labelsDisabledByFlip;
        private readonly List<KeyValuePair<MeshRenderer, Material[]>> faceMaterials =
            new List<KeyValuePair<MeshRenderer, Material[]>>();
        private float spinDeg;                                 // discard spin about the vertical
        private Coroutine spinRoutine;
        private TextMeshPro backText;
        private CardBackList backList;                         // the back lines, when the choice has any
        private Material backMat;
        private GoldFramePattern.Entry goldPattern;            // the shared gold frame, for a GoldFrame choice

        private const float SpinExp = 4f;                      // exponential decay rate of the discard spin

        private static bool underlayLogged;

        // Delegates to PreviewRig
        public static float VisibleUiHeight
        {
            get { return PreviewRig.VisibleUiHeight; }
        }
        public static Light SharedLight
        {
            get { return PreviewRig.SharedLight; }
        }
        public Color MilestoneTint
        {
            get { return new Color(milestoneColor.r * MilestoneBackdropScale, milestoneColor.g * MilestoneBackdropScale, milestoneColor.b * MilestoneBackdropScale, 1f); }
        }

        /// <summary>
        /// True when the card prefab and the menu font are available.
        /// </summary>
        public static bool Available
        {
            get { return CardAssets.CardPrefab != null && MenuButtons.GetMenuFont() != null; }
        }

        // Pre-construction card size: the card prefab's bounds, measured once by instantiating
        // it onto a parked probe transform. Falls back to 0.7 x 1 x 0.02 on any failure.
        private static Vector3 prefabBoundsSize;
        private static bool prefabBoundsMeasured;
        public static Vector3 PrefabBoundsSize
        {
            get
            {
                if (prefabBoundsMeasured) return prefabBoundsSize;
                prefabBoundsMeasured = true;
                prefabBoundsSize = new Vector3(MilestoneBackdropScale, 1f, 0.02f);   // the estimate; overwritten by a successful probe
                var card = CardAssets.CardPrefab;
                if (card == null) return prefabBoundsSize;
                Transform probe = new GameObject("CardProbe").transform;
                probe.position = PreviewRig.RigBasePosition + Vector3.up * 500f;
                try
                {
                    var clone = Instantiate(card, probe, false);
                    clone.transform.localRotation = PreviewRig.TablePose;
                    prefabBoundsSize = PreviewRig.ComputeBounds(clone.transform).size;
                }
                catch (Exception e)
                {
                    Log.Warn("Card prefab bounds probe failed: " + e.Message);
                }
                DestroyImmediate(probe.gameObject);
                return prefabBoundsSize;
            }
        }

        public bool IsMilestone
        {
            get { return milestoneChoice || milestoneForced; }
        }

        public bool AnimationOwned { get; set; }

        public event Action<bool> HoverChanged;

        public bool IsHovered
        {
            get { return hovered || simulatedHover; }
        }

        public Sprite FactionSprite
        {
            get { return factionSprite; }
        }

        public Vector2 VisibleCardSize
        {
            get { return rig == null ? Vector2.zero : rig.VisibleSize; }
        }

        public Rect FullRect
        {
            get { return rig == null ? default(Rect) : rig.FullRect; }
        }

        public Rect FaceRect { get; private set; }

        public Vector2 DiamondCenter { get; private set; }

        public RectTransform HitArea
        {
            get { return rig == null ? null : rig.HitArea; }
        }

        /// <summary>
        /// Builds this card's 3D rig; returns false if anything essential failed (the caller then
        /// falls back to the 2D card, and this component is expected to destroy itself).
        /// </summary>
        public bool SetupCard(CardChoice choice, RectTransform shadowParent,
            int rtHeight = RtHeight, bool tintable = false, int msaa = PreviewRig.DefaultMsaa)
        {
            try
            {
                BuildRig(choice, shadowParent, rtHeight, tintable, msaa);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("3D card setup failed (" + e.Message + "); falling back to 2D card.\n" + e.StackTrace);
                Cleanup();
                return false;
            }
        }

        private void BuildRig(CardChoice choice, RectTransform shadowParent, int rtHeight, bool tintable, int msaa)
        {
            rectTr = GetComponent<RectTransform>();

            milestoneChoice = choice.Milestone || choice.UnitMilestone;
            choiceFactionColor = choice.FactionColor;
            if (choice.FactionColor.HasValue && choice.FactionColor.Value.a > 0.01f)
            {
                // The milestone glow takes the choice's faction color when one is given.
                Color c = choice.FactionColor.Value;
                milestoneColor = new Color(c.r, c.g, c.b, 1f);
            }
            rig = new PreviewRig(this);
            Vector3 baseWorld = rig.Allocate("CardRig_");

            // FacePivot holds the card and turns for flip and spin.
            Transform facePivot = new GameObject("FacePivot").transform;
            facePivot.SetParent(rig.AnimPivot, false);
            facePivot.localRotation = PreviewRig.TablePose;

            // --- The card face: the factory's card prefab, cloned onto the rig -------
            var prefab = CardAssets.CardPrefab;
            var face = GameObject.Instantiate(prefab, facePivot, false);
            face.transform.localPosition = Vector3.zero;
            face.transform.localRotation = Quaternion.identity;

            var cardBounds = PreviewRig.ComputeBounds(face.transform);
            facePivot.position += baseWorld - cardBounds.center;
            cardBounds.center = baseWorld;
            faceOverlay = rig.Overlay;
            cardExtents = cardBounds.extents;

            Decorate(face.transform, faceOverlay, cardBounds, choice);
            AttachFx(face.transform);
            AttachBackFace(face.transform, faceOverlay, cardBounds, choice);
            CaptureFrontGraphics();

            rig.Frame(cardBounds, rtHeight, tintable, msaa);
            // A gold frame composites the shared pattern over this card's image.
            if (choice.GoldFrame && rig.Rt != null)
                goldPattern = GoldFramePattern.Claim(rig.Rt.width, rig.Rt.height, msaa, choice.GoldTint);
            if (goldPattern != null)
            {
                GetComponent<RawImage>().material = GoldFramePattern.CompositeFor(goldPattern, null);
                GoldFramePattern.BeginShow(goldPattern);
            }

            FaceRect = rig.UiRect(layoutFace);
            DiamondCenter = hasDiamond
                ? (Vector2)(diamondCenterWorld - cardBounds.center) * rig.UiPerWorld
                : new Vector2(FaceRect.xMin, FaceRect.yMax);

            // --- Hit area + drop shadow ------------------------------------------------
            rig.BuildHitArea(rig.FullRect);
            rig.BuildShadow(shadowParent);
            UpdateFxUniforms();
        }

        /// <summary>
        /// Lets the rig follow its shadow's position and visibility.
        /// </summary>
        public void SyncShadow()
        {
            if (rig != null) rig.SyncShadow();
        }

        private void Decorate(Transform card, Transform overlay, Bounds cardBounds, CardChoice choice)
        {
            float surfaceZ = cardBounds.min.z;
            faceSurfaceZ = surfaceZ;
            float tier = cardBounds.size.y * SurfaceOffsetFrac;
            faceTier = tier;

            // --- Prefab materials: no probes, owned copies, forced opaque -------------------
            foreach (var mr in card.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;       // no light/reflection probes on the rig layer
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                foreach (var m in mr.materials)
                {
                    rig.Owned.Add(m);
                    if (m.HasProperty("_Color") && m.color.a < 1f)
                    {
                        Color c = m.color;
                        m.color = new Color(c.r, c.g, c.b, 1f);
                    }
                }
            }

            // --- Per-card faction color ------------------------------------------------------
            // Only the frame material tints.
            if (choice.FactionColor.HasValue && choice.FactionColor.Value.a > 0.01f)
            {
                Color tintColor = Color.Lerp(Color.white, choice.FactionColor.Value, FrameTintStrength);
                tintColor.a = 1f;
                int tinted = 0;
                foreach (var mr in card.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (var m in mr.sharedMaterials)
                    {
                        if (!m.name.StartsWith("Card Frame Material")) continue;
                        if (m.HasProperty("_Color"))
                            m.color = tintColor;
                        else if (m.HasProperty("_BaseColor"))
                            m.SetColor("_BaseColor", tintColor);
                        else continue;
                        if (frameMat == null) frameMat = m;
                        tinted++;
                    }
                }
                if (tinted == 0)
                    Log.Warn("No tintable 'Card Frame Material' found in card prefab; frame not tinted.");
            }

            // --- Layout anchor: the prefab's "Card Background Material" face ---------------
            Bounds cardBg = cardBounds;                       // fallback: whole card
            bool cardBgFound = false;
            foreach (var mr in card.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = mr.sharedMaterial;
                if (m == null) continue;
                if (m.name.StartsWith("Card Background Material"))
                {
                    cardBg = mr.bounds;
                    cardBgFound = true;
                    break;
                }
            }
            if (!cardBgFound)
                Log.Warn("'Card Background Material' not found in card prefab; laying out over whole card.");

            layoutFace = cardBg;
            Vector2 bgCenter = new Vector2(cardBg.center.x, cardBg.center.y);
            float bgH = cardBg.size.y;
            float bgW = cardBg.size.x;

            LogFontUnderlayOnce();

            // --- Faction icon: rebuilt as a raised sprite over the prefab's own icon -------
            var factionIcon = PreviewRig.FindChild(card, "Faction Icon");
            if (factionIcon != null)
            {
                var mr = factionIcon.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    var b = mr.bounds;
                    diamondCenterWorld = b.center;
                    hasDiamond = true;
                    mr.enabled = false;                       // rebuilt above the card
                    var iconPos = new Vector3(b.center.x, b.center.y, b.min.z - tier * 2f);
                    AddSpriteWithShadow(overlay, "FactionIcon", iconPos, b.size.x, b.size.y, bgH, tier, choice.FactionIconLoader, true);
                }
            }
            else
            {
                Log.Warn("'Faction Icon' not found in card prefab; faction icon skipped.");
            }

            // --- Icon, name, cost ------------------------------------------
            float iconSize = bgH * IconSizeFrac;
            float iconW = choice.WideIcon ? bgW * WideIconWidthFrac : iconSize;
            var iconPos3 = new Vector3(bgCenter.x, bgCenter.y + bgH * IconCenterYFrac, surfaceZ - tier * 2f);
            if (IconBackingEnabled)
            {
                // Optional solid backing behind the unit icon.
                var backing = rig.AddSprite(overlay, "IconBacking",
                    new Vector3(iconPos3.x, iconPos3.y, surfaceZ - tier),
                    iconW * 1.15f, iconSize * 1.15f, IconBackingColor);
                backing.sprite = rig.SolidSprite();
                PreviewRig.FitSprite(backing, iconW * 1.15f, iconSize * 1.15f);
            }
            AddSpriteWithShadow(overlay, "UnitIcon", iconPos3, iconW, iconSize, bgH, tier, choice.IconLoader, false);

            string labelText = choice.Localized ? Localizer.GetSinglePhrase(choice.Label) : choice.Label;
            // Name font cap, also the base for the counter labels' cap.
            float labelMaxSize = bgH * NameHeightFrac * 10f * TextMaxSizeFrac;
            if (!string.IsNullOrEmpty(labelText))
            {
                rig.AddText(overlay, "Name", labelText, Color.white,
                    new Vector3(bgCenter.x, bgCenter.y + bgH * NameCenterYFrac, surfaceZ - tier * 2f),
                    bgW * NameWidthFrac, bgH * (choice.MultilineLabel ? MultilineNameHeightFrac : NameHeightFrac),
                    TextAlignmentOptions.Center, choice.MultilineLabel, labelMaxSize);
            }
            if (choice.BadgeIconLoader != null && choice.BadgeIconCount > 0)
            {
                AddIconRow(overlay, bgCenter, bgW, bgH, surfaceZ, tier, choice);
            }
            else if (!string.IsNullOrEmpty(choice.CostLabel ?? choice.Badge))
            {
                // A cost label (a level's gold) takes the cost row before the badge, with its icon
                // trailing the text.
                bool costLabel = choice.CostLabel != null;
                var cost = rig.AddText(overlay, "Cost", costLabel ? choice.CostLabel : choice.Badge,
                    costLabel ? choice.CostLabelColor ?? CostColor : CostColor,
                    new Vector3(bgCenter.x, bgCenter.y + bgH * CostCenterYFrac, surfaceZ - tier * 2f),
                    bgW * 0.5f, bgH * CostHeightFrac, TextAlignmentOptions.Center, false,
                    -1f);
                if (costLabel && choice.CostLabelIcon != null)
                    rig.AttachTextHeightIcon(cost, choice.CostLabelIcon, choice.CostLabelIconColor ?? Color.white,
                        PreviewRig.LabelIconGapFrac);
            }

            AddCounterLabels(overlay, cardBounds, layoutFace, tier, choice, labelMaxSize * CounterSizeScale);
        }

        // The cost badge as a centered row of repeated icons, each with a dark offset shadow,
        // shrunk if the row would be too wide.
        private void AddIconRow(Transform overlay, Vector2 faceCenter, float faceW, float faceH,
                                float surfaceZ, float tier, CardChoice choice)
        {
            int count = choice.BadgeIconCount;
            float gap = faceH * BadgeIconGapFrac;
            float size = Mathf.Min(faceH * BadgeIconSizeFrac,
                (faceW * BadgeRowMaxWidthFrac - (count - 1) * gap) / count);
            float rowY = faceCenter.y + faceH * CostCenterYFrac;
            float startX = faceCenter.x - (count - 1) * (size + gap) * 0.5f;

            var shadowOffset = new Vector3(IconShadowOffsetFrac.x * faceH, IconShadowOffsetFrac.y * faceH, tier);
            var renderers = new List<SpriteRenderer>();
            for (int i = 0; i < count; i++)
            {
                var pos = new Vector3(startX + i * (size + gap), rowY, surfaceZ - tier * 2f);
                renderers.Add(rig.AddSprite(overlay, "BadgeIconShadow" + i,
                    pos + shadowOffset, size, size, new Color(0f, 0f, 0f, IconShadowAlpha)));
                renderers.Add(rig.AddSprite(overlay, "BadgeIcon" + i, pos, size, size, Color.white));
            }
            var self = this;
            choice.BadgeIconLoader(delegate(Sprite sprite)
            {
                if (self == null || sprite == null) return;
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    r.sprite = sprite;
                    PreviewRig.FitSprite(r, size, size);
                }
                if (self.rig != null) self.rig.Invalidate();
            });
        }

        /// <summary>
        /// Faction and deck counts as labels that slide out past the card's left and bottom
        /// edges: the faction count at the faction icon's height, the deck count centered
        /// below the card.
        /// </summary>
        private void AddCounterLabels(Transform overlay, Bounds cardBounds, Bounds face,
                                      float surfaceZ, CardChoice choice, float fontMax)
        {
            float labelZ = cardBounds.max.z + surfaceZ;
            float faceW = face.size.x, faceH = face.size.y;
            float counterH = faceH * CounterRectHeightFrac;
            float inset = faceH * LabelInsetFrac;
            float gap = faceH * LabelGapFrac;

            // --- Faction count: starts top left on the face, slides out left of the card,
            // at the faction icon's height when there is one.
            if (!string.IsNullOrEmpty(choice.FactionLabel))
            {
                float labelW = faceW * FactionCountWidthFrac;
                float y = hasDiamond ? diamondCenterWorld.y : face.max.y - counterH * 0.5f;
                var factionRect = rig.AddText(overlay, "FactionCountLabel", choice.FactionLabel, CounterColor,
                    new Vector3(face.min.x + inset + labelW * 0.5f, face.max.y - inset - counterH * 0.5f, labelZ),
                    labelW, counterH, TextAlignmentOptions.Right, false, fontMax);
                factionCountLabel = factionRect;
                factionRect.ForceMeshUpdate();
                var fb = factionRect.textBounds;
                var textCenter = fb.center;
                rig.AddSlideLabel(factionRect.transform,
                    new Vector3(cardBounds.min.x - gap - labelW * 0.5f, y, labelZ),
                    true, textCenter, false);
            }

            // --- Deck count: starts at the bottom of the face, slides out below the card ---
            if (!string.IsNullOrEmpty(choice.BottomLabel))
            {
                bottomLabelText = choice.BottomLabel;
                var rightRect = deckCountLabel = rig.AddText(overlay, "DeckCountLabel", choice.BottomLabel, choice.BottomLabelColor ?? CounterColor,
                    new Vector3(face.center.x, face.min.y + inset + counterH * 0.5f, labelZ),
                    faceW * DeckCountWidthFrac, counterH, TextAlignmentOptions.Center, false, fontMax);
                var rightPos = new Vector3(face.center.x, cardBounds.min.y - gap - counterH * 0.5f, labelZ);
                if (choice.BottomLabelIcon != null)
                    rig.AttachLabelIcon(rightRect, choice.BottomLabelIcon,
                        choice.BottomLabelIconColor ?? Color.white, choice.BottomLabelIconLeading, counterH, ref rightPos);
                rig.AddSlideLabel(rightRect.transform, rightPos, false, default(Vector3), false);
            }
        }

        public void HideWithShadow()
        {
            if (rig != null) rig.HideWithShadow();
        }

        public void SetLabelsShown(bool on)
        {
            if (rig != null) rig.SetLabelsShown(on);
        }

        private SpriteRenderer AddSpriteWithShadow(Transform overlay, string spriteName,
                                                   Vector3 worldPos, float targetW, float targetH, float faceH, float tier,
                                                   Action<Action<Sprite>> loader, bool isFactionIcon)
        {
            var shadowOffset = new Vector3(IconShadowOffsetFrac.x * faceH, IconShadowOffsetFrac.y * faceH, tier);
            var shadow = rig.AddSprite(overlay, spriteName + "Shadow", worldPos + shadowOffset, targetW, targetH,
                new Color(0f, 0f, 0f, IconShadowAlpha));
            var sr = rig.AddSprite(overlay, spriteName, worldPos, targetW, targetH, Color.white);
            if (isFactionIcon)
            {
                // Kept for the milestone recolor and pulse.
                factionIconSr = sr;
                factionIconShadowTr = shadow != null ? shadow.transform : null;
            }
            if (loader != null)
            {
                var self = this;
                loader(delegate(Sprite sprite)
                {
                    if (self == null || sprite == null) return;
                    if (sr != null) { sr.sprite = sprite; PreviewRig.FitSprite(sr, targetW, targetH); }
                    if (shadow != null) { shadow.sprite = sprite; PreviewRig.FitSprite(shadow, targetW, targetH); }
                    if (self.rig != null) self.rig.Invalidate();
                    if (!isFactionIcon) return;
                    if (sr != null) self.factionIconFitScale = sr.transform.localScale;
                    if (shadow != null) self.factionIconShadowFitScale = shadow.transform.localScale;
                    self.factionSprite = sprite;
                    // Already hovered: report the hover again now that the sprite exists
                    if (self.IsHovered && self.HoverChanged != null) self.HoverChanged(true);
                });
            }
            return sr;
        }

        // Logs the menu font's underlay settings once
        private static void LogFontUnderlayOnce()
        {
            if (underlayLogged) return;
            underlayLogged = true;
            var mat = MenuButtons.GetMenuFont() != null ? MenuButtons.GetMenuFont().material : null;
            if (mat == null || !mat.HasProperty("_UnderlayOffsetX")) return;
            Log.Debug("Menu font underlay: offset=(" + mat.GetFloat("_UnderlayOffsetX") + "," + mat.GetFloat("_UnderlayOffsetY") +
                ") dilate=" + mat.GetFloat("_UnderlayDilate") + " softness=" + mat.GetFloat("_UnderlaySoftness") +
                " color=" + mat.GetColor("_UnderlayColor"));
        }

        // Appends a material to every enabled mesh renderer under card (optionally filtered by
        // shared material name); copying the array keeps the original material list untouched.
        private static int AppendMaterial(Transform card, Material extra, Func<Material, bool> filter)
        {
            int n = 0;
            foreach (var mr in card.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.enabled) continue;
                var shared = mr.sharedMaterial;
                if (shared == null) continue;
                if (filter != null && !filter(shared)) continue;
                var arr = mr.sharedMaterials;
                var chain = new Material[arr.Length + 1];
                Array.Copy(arr, chain, arr.Length);
                chain[arr.Length] = extra;
                mr.sharedMaterials = chain;
                n++;
            }
            return n;
        }

        // Frame sheen: a glint that sweeps across the frame when hovering begins,
        // chained onto the card's own frame material.
        private void AttachFx(Transform card)
        {
            if (!CardAssets.CardFxAvailable) return;
            sheenMat = new Material(CardAssets.SheenMaterial);
            rig.Owned.Add(sheenMat);
            sheenMat.SetFloat("_Progress", 2f);
            AppendMaterial(card, sheenMat, m => m.name.StartsWith("Card Frame Material"));
        }

        // Flipped back face: the card's renderers switch to a flat back color while turned,
        // and the description sits on the back.
        private void AttachBackFace(Transform card, Transform overlay, Bounds cardBounds, CardChoice choice)
        {
            var flatMat = CardAssets.FlatColorMaterial;
            if (flatMat != null)
            {
                backMat = new Material(flatMat);
                backMat.color = BackColor;
                backMat.SetFloat("_Cull", 0f);                // Off: the back faces away from the camera
                rig.Owned.Add(backMat);
                // Snapshot the face material lists so they can be restored.
                faceMaterials.Clear();
                foreach (var mr in card.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.enabled) faceMaterials.Add(new KeyValuePair<MeshRenderer, Material[]>(mr, mr.sharedMaterials));
            }
            else
                Log.Warn("Bundle has no MFD/FlatColor material; the flipped card shows its tinted back.");

            // Description box on the back, sized from the face; back lines (a level's details)
            // take the back instead, as a list scrolled by the wheel.
            var b = layoutFace;
            float faceH = b.size.y, faceW = b.size.x;
            float surfaceZ = cardBounds.size.y * SurfaceOffsetFrac;
            var backPos = new Vector3(b.center.x, b.center.y + faceH * BackTextCenterYFrac, cardBounds.max.z + surfaceZ * BackTextTierMultiplier);
            if (choice.BackLines != null && choice.BackLines.Count > 0)
            {
                backList = new CardBackList(rig, overlay, b, backPos, Quaternion.AngleAxis(180f, FlipAxis),
                    BackTextWidthFrac, choice.BackLines);
                backList.LoadIcons();
                canFlip = true;
                return;
            }
            if (string.IsNullOrEmpty(choice.Description)) return;
            backText = rig.AddText(overlay, "BackDescription", choice.Description, BackTextColor,
                backPos, faceW * BackTextWidthFrac, faceH * BackTextHeightFrac, TextAlignmentOptions.Center, true,
                faceH * BackTextSizeCapFrac * 10f);
            backText.transform.localRotation = Quaternion.AngleAxis(180f, FlipAxis);
            canFlip = true;
        }

        // Captures this face's own overlay graphics and the color each should keep while shown.
        private void CaptureFrontGraphics()
        {
            frontTexts.Clear();
            frontSprites.Clear();
            if (faceOverlay == null) return;
            foreach (var t in faceOverlay.GetComponentsInChildren<TextMeshPro>(true))
                frontTexts.Add(new KeyValuePair<TextMeshPro, Color>(t, t.color));
            foreach (var s in faceOverlay.GetComponentsInChildren<SpriteRenderer>(true))
                frontSprites.Add(new KeyValuePair<SpriteRenderer, Color>(s, s.color));
        }
        /// <summary>
        /// Silhouette switch: the card fades toward a dark tint and the center label fades in,
        /// over a quarter-second tween either way.
        /// </summary>
        public void SetSilhouette(bool on)
        {
            silhouetteOn = on;
        }

        /// <summary>
        /// Center label over the card face: an optional icon with text, shown as the
        /// silhouette fades in.
        /// </summary>
        public void SetCenterLabel(string text, Sprite icon, Color color, Color iconColor)
        {
            centerColor = color;
            centerIconColor = iconColor;
            if (centerText == null)
            {
                if (rig == null || faceOverlay == null) return;
                var b = layoutFace;
                float labelH = b.size.y * CenterLabelHeightFrac;
                centerText = rig.AddCenteredLabel(faceOverlay, "CenterLabel", text, icon,
                    // Alpha 0 at construction: the silhouette update fades it up.
                    new Color(color.r, color.g, color.b, 0f),
                    new Vector3(b.center.x, b.center.y, faceSurfaceZ - faceTier * CenterLabelTierMultiplier),
                    b.size.x * CenterLabelWidthFrac, labelH,
                    labelH * 10f * TextMaxSizeFrac, out centerIcon);
            }
            else if (centerText.text != text) centerText.text = text;
            ApplySilhouette();
        }

        private Dictionary<string, object> CenterLabelGeometry()
        {
            return PreviewRig.DescribeLabelGeometry(centerText, centerIcon);
        }

        // Moves the silhouette tween toward its target; nothing is written once settled.
        private void UpdateSilhouette(float dt)
        {
            float target = silhouetteOn ? 1f : 0f;
            if (Mathf.Approximately(silhouetteT, target) && !silhouetteApplied) return;
            silhouetteT = Mathf.MoveTowards(silhouetteT, target, dt / SilhouetteSec);
            ApplySilhouette();
        }

        // Applies the silhouette: tint post effect, outline, darkened overlay graphics and
        // the center label's fade.
        private void ApplySilhouette()
        {
            if (rig == null) return;
            float t = silhouetteT;
            if (rig.TintPost != null)
            {
                rig.TintPost.Amount = t * ShopSilhouetteOpacity;
                rig.TintPost.Tint = Color.black;
            }
            float keep = 1f - t * ShopSilhouetteOpacity;
            rig.SetOutlineKeep(keep);
            foreach (var pair in frontTexts)
            {
                if (pair.Key == null) continue;
                var ufc = pair.Value;
                pair.Key.color = new Color(ufc.r * keep, ufc.g * keep, ufc.b * keep, pair.Key.color.a);
            }
            foreach (var pair in frontSprites)
            {
                if (pair.Key == null) continue;
                var sc = pair.Value;
                pair.Key.color = new Color(sc.r * keep, sc.g * keep, sc.b * keep, pair.Key.color.a);
            }
            // The center label fades in with the silhouette.
            float textAlpha = centerColor.a * t;
            if (centerText != null) centerText.color = new Color(centerColor.r, centerColor.g, centerColor.b, textAlpha);
            if (centerIcon != null) centerIcon.color = new Color(centerIconColor.r, centerIconColor.g, centerIconColor.b, textAlpha);
            silhouetteApplied = t > 0f;
            rig.Invalidate();
        }

        // Swaps every face renderer to the back material, or restores the face materials
        private void SetBackShell(bool on)
        {
            if (backMat == null) return;
            foreach (var pair in faceMaterials)
            {
                var mr = pair.Key;
                if (mr == null) continue;
                if (!on) { mr.sharedMaterials = pair.Value; continue; }
                var chain = new Material[pair.Value.Length];
                for (int i = 0; i < chain.Length; i++) chain[i] = backMat;
                mr.sharedMaterials = chain;
            }
        }

        private float TurnDegrees()
        {
            return 180f * Mathf.SmoothStep(0f, 1f, flipT) + spinDeg;
        }

        private static bool ShowsBack(float degrees)
        {
            float a = Mathf.Repeat(degrees, 360f);
            return a >= 90f && a < 270f;
        }

        private Quaternion FlipRotation()
        {
            return Quaternion.AngleAxis(TurnDegrees(), FlipAxis);
        }

        private void UpdateFlip(float dt)
        {
            float prev = flipT;
            flipT = Mathf.MoveTowards(flipT, flipTarget ? 1f : 0f, dt / FlipSec);
            if (flipT != prev && rig != null) rig.Invalidate();
            ApplyTurnState();
        }

        // Past 90 degrees the face overlay (except the back text or list and center label) hides
        // and the back material shows.
        private void ApplyTurnState()
        {
            bool back = ShowsBack(TurnDegrees());
            if (back == labelsDisabledByFlip) return;
            labelsDisabledByFlip = back;
            if (rig != null) rig.Invalidate();
            if (faceOverlay != null)
                foreach (Transform child in faceOverlay)
                    if ((backText == null || child != backText.transform) &&
                        (backList == null || child != backList.Panel) &&
                        (centerText == null || child != centerText.transform))
                        child.gameObject.SetActive(!back);
            SetBackShell(back);
        }

        /// <summary>
        /// Discard spin curve: rotation in degrees at normalized time t,
        /// f(0)=0, f(1)=360, easing out exponentially.
        /// </summary>
        public static float SpinDegrees(float t)
        {
            t = Mathf.Clamp01(t);
            return 360f * (1f - Mathf.Exp(-SpinExp * t)) / (1f - Mathf.Exp(-SpinExp));
        }

        /// <summary>Inverse of SpinDegrees: the normalized time at which the spin reaches the given angle.</summary>
        public static float SpinTime(float degrees)
        {
            float u = Mathf.Clamp01(degrees / 360f) * (1f - Mathf.Exp(-SpinExp));
            return -Mathf.Log(Mathf.Max(1e-6f, 1f - u)) / SpinExp;
        }

        // Spins the card from one angle to another over `totalSec`, then calls done.
        public void Spin(float fromDeg, float toDeg, float totalSec, Action done)
        {
            if (spinRoutine != null) StopCoroutine(spinRoutine);
            spinDeg = fromDeg;
            ApplyTurnState();
            if (rig != null)
            {
                rig.Tick(0f, false, false, FlipRotation(), true);
                rig.Invalidate();
            }
            float fromT = SpinTime(fromDeg), toT = SpinTime(toDeg);
            Coroutine started = StartCoroutine(SpinRoutine(fromT, toT, toDeg, totalSec, done));
            if (fromT < toT) spinRoutine = started;            // otherwise the routine already finished
        }

        private IEnumerator SpinRoutine(float fromT, float toT, float toDeg, float totalSec, Action done)
        {
            float t = fromT;
            while (t < toT)
            {
                yield return null;
                t = Mathf.Min(toT, t + Time.unscaledDeltaTime / Mathf.Max(SurfaceOffsetFrac, totalSec));
                spinDeg = SpinDegrees(t);
            }
            spinDeg = toDeg >= 360f ? 0f : toDeg;             // a full turn ends at 0
            spinRoutine = null;
            if (done != null) done();
        }

        public bool Spinning
        {
            get { return spinRoutine != null; }
        }

        /// <summary>
        /// Swings to the back face or back again; only a card with a description is
        /// flippable at all.
        /// </summary>
        public void SetFlipped(bool on)
        {
            if (!canFlip || flipTarget == on)
                return;
            flipTarget = on;
            SetLabelsShown(!on && IsHovered);
        }

        public void ToggleFlip()
        {
            SetFlipped(!flipTarget);
        }

        public void SetRendering(bool on)
        {
            if (rig != null)
                rig.SetRendering(on);
        }

        public bool IsRendering
        {
            get { return rig != null && rig.IsRendering; }
        }

        public bool IsFlipped
        {
            get { return flipTarget; }
        }

        public bool CanFlip
        {
            get { return canFlip; }
        }

        private void UpdateFxUniforms()
        {
            if (faceOverlay == null) return;
            Matrix4x4 worldToCard = faceOverlay.worldToLocalMatrix;
            var size = new Vector4(cardExtents.x, cardExtents.y, cardExtents.z, 0f);
            if (sheenMat != null)
            {
                sheenMat.SetMatrix("_WorldToCard", worldToCard);
                sheenMat.SetVector("_CardExtents", size);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            PreviewRig.PlayHoverSound();
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            SetFlipped(false);
        }

        // Right click toggles the description.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
                ToggleFlip();
        }

        /// <summary>
        /// Console fake hover: animates the card as if the pointer entered, optionally
        /// pinning the sheen and forcing the milestone look.
        /// </summary>
        public void SimulateHover(bool on, float hold = -1f, bool milestoneOverride = false)
        {
            simulatedHover = on;
            sheenHold = hold;
            milestoneForced = milestoneOverride;
        }

        void ICardView.SimulateHover(bool on) { SimulateHover(on); }

        // This card has no keyhole face.
        public bool IsKeyhole { get { return false; } }

        /// <summary>
        /// Refreshes the tallies in place from a rebuilt choice: the faction and deck counts and
        /// the milestone flag.
        /// </summary>
        public void UpdateCounters(CardChoice choice)
        {
            if (factionCountLabel != null) factionCountLabel.text = choice.FactionLabel ?? "";
            if (deckCountLabel != null) deckCountLabel.text = bottomLabelText = choice.BottomLabel ?? "";
            milestoneChoice = choice.Milestone || choice.UnitMilestone;
            if (rig != null) rig.Invalidate();
        }

        // Console sheen play: a negative hold plays the sweep once; >= 0 pins it
        public void PlaySheen(float hold = -1f)
        {
            sheenStart = Time.unscaledTime;
            sheenHold = hold;
        }

        public void SetMilestoneHover(bool on)
        {
            milestoneHover = on;
        }

        /// <summary>
        /// Debug toggle: turns one overlay part on/off (sheen, backtext, labelicon) or any
        /// child of the overlay by name, returning false when absent.
        /// </summary>
        public bool DebugTogglePart(string what, bool on)
        {
            if (rig == null) return false;
            rig.Invalidate();
            if (what == "sheen")
            {
                if (sheenMat == null) return false;
                sheenMat.SetFloat("_Intensity", on ? 1.2f : 0f);
                return true;
            }
            if (what == "backtext")
            {
                if (backText == null) return false;
                backText.gameObject.SetActive(on);
                return true;
            }
            Transform part = what == "labelicon"
                ? (rig.Overlay != null ? PreviewRig.FindChild(rig.Overlay, "LabelIcon") : null)
                : (rig.Overlay != null ? PreviewRig.FindChild(rig.Overlay, what) : null);
            if (part == null) return false;
            part.gameObject.SetActive(on);
            return true;
        }

        /// <summary>Console flip: true when the card has a back to show.</summary>
        public bool SimulateFlip(bool on)
        {
            if (!canFlip) return false;
            SetFlipped(on);
            return true;
        }

        /// <summary>
        /// Console state snapshot: hover, milestone, flip, spin, silhouette and label state.
        /// </summary>
        public Dictionary<string, object> DescribeState()
        {
            return new Dictionary<string, object>
            {
                { "type", "card" },
                { "hovered", IsHovered },
                { "milestone", IsMilestone },
                { "bottomLabel", bottomLabelText },
                { "canFlip", canFlip },
                { "flipped", flipTarget },
                { "flipT", flipT },
                { "spinDeg", spinDeg },
                { "backShell", labelsDisabledByFlip },
                { "silhouette", silhouetteT },
                { "centerLabel", centerText != null ? centerText.text : null },
                { "centerLabelGeometry", CenterLabelGeometry() },
                { "backText", backText != null ? backText.text : null },
                { "factionColor", choiceFactionColor.HasValue ? ColorUtility.ToHtmlStringRGBA(choiceFactionColor.Value) : null },
                { "frameColor", frameMat != null && frameMat.HasProperty("_Color") ? ColorUtility.ToHtmlStringRGBA(frameMat.color) : null },
                { "frameShader", frameMat != null && frameMat.shader != null ? frameMat.shader.name : null },
                { "outlineRadius", rig != null && rig.OutlinePost != null ? (object)rig.OutlinePost.RadiusPx : null },
                { "labelsShown", rig != null && rig.SlideLabels.Count > 0 && rig.SlideLabels[0].Target }
            };
        }

        private void Update()
        {
            if (rig == null || rig.AnimPivot == null) return;
            float dt = Time.unscaledDeltaTime;
            float k = 1f - Mathf.Exp(-10f * dt);

            bool active = hovered || simulatedHover;
            if (AnimationOwned)
            {
                active = false;                                // an external animation owns the card this frame
                milestoneHover = false;
            }
            else if (active != wasHovered)
            {
                wasHovered = active;
                if (active) sheenStart = Time.unscaledTime;
                SetLabelsShown(active && !flipTarget);
                SetMilestoneHover(active && IsMilestone);
                if (HoverChanged != null) HoverChanged(active);
            }
            // Milestone state changed while hovered.
            else if (active && milestoneHover != IsMilestone) SetMilestoneHover(IsMilestone);

            UpdateFlip(dt);
            rig.Tick(k, active, simulatedHover, FlipRotation(), AnimationOwned);
            UpdateMilestone(k);
            rig.TickLabels(k, milestonePulse);

            if (rig.ChangedThisFrame) UpdateFxUniforms();
            if (sheenMat != null)
            {
                float progress = SheenProgress();
                if (progress != sheenPushed)
                {
                    sheenPushed = progress;
                    sheenMat.SetFloat("_Progress", progress);
                    rig.Invalidate();
                }
            }
            if (spinRoutine != null) rig.Invalidate();
            if (backList != null)
            {
                // While the back shows under the pointer, each wheel notch scrolls one row.
                float wheel = Input.mouseScrollDelta.y;
                if (flipTarget && IsHovered && wheel != 0f) backList.ScrollBy(wheel > 0f ? -1 : 1);
                backList.Tick(k);
            }
            UpdateSilhouette(dt);
        }

        // Milestone hover: the outline flame fades in, the faction icon takes the milestone
        // color and pulses in scale, and the faction count label is recolored.
        private void UpdateMilestone(float k)
        {
            bool on = milestoneHover;
            if (!on && milestoneT <= 0.0005f && Mathf.Abs(milestonePulse) <= 1e-6f) return;
            milestoneT = Mathf.Lerp(milestoneT, on ? 1f : 0f, k);
            if (!on && milestoneT <= 0.0005f) milestoneT = 0f;
            if (rig.OutlinePost != null) rig.OutlinePost.Flame = milestoneT;
            float pulse = on
                ? Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / MilestonePulsePeriodSec) * MilestonePulseAmp
                : 0f;
            milestonePulse = Mathf.Lerp(milestonePulse, pulse, k);
            if (!on && Mathf.Abs(milestonePulse) <= 1e-6f) milestonePulse = 0f;
            rig.Invalidate();

            if (factionIconSr != null)
            {
                factionIconSr.color = Color.Lerp(Color.white, milestoneColor, milestoneT);
                factionIconSr.transform.localScale =
                    factionIconFitScale * (1f + milestonePulse);
            }
            if (factionIconShadowTr != null)
                factionIconShadowTr.localScale =
                    factionIconShadowFitScale * (1f + milestonePulse);
            // ...and the faction count label (recolor only, no pulse)
            if (factionCountLabel != null) factionCountLabel.color = Color.Lerp(CounterColor,
                milestoneColor, milestoneT);
        }

        // The sheen's sweep position: live during the sweep, parked past the end otherwise
        private float SheenProgress()
        {
            if (sheenHold >= 0f) return sheenHold;
            if (sheenStart < 0f) return 2f;
            float t = (Time.unscaledTime - sheenStart) / SheenDurationSec;
            return t <= 1f ? t : 2f;
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        // Releases the rig's owned objects; safe to call whether or not setup completed.
        private void Cleanup()
        {
            if (goldPattern != null)
            {
                GoldFramePattern.EndShow(goldPattern);
                GoldFramePattern.Release(goldPattern);
                goldPattern = null;
            }
            if (backList != null) backList.Dispose();
            backList = null;
            if (rig != null) rig.Cleanup();
            factionIconSr = null;
            factionIconShadowTr = null;
            factionCountLabel = null;
            sheenMat = null;
            backMat = null;
            backText = null;
            spinRoutine = null;
            faceMaterials.Clear();
            frontTexts.Clear();
            frontSprites.Clear();
            centerText = null;
            centerIcon = null;
            faceOverlay = null;
        }
    }
}
