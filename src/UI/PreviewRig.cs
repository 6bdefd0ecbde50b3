/*
 * Gives each preview card a private rig far below the world. The rig is either its own camera
 * rendering into a pooled RenderTexture or a tile of a shared RigStage atlas, and it is shown
 * through the host's RawImage, with a darkened copy as a drop shadow. Allocate places the
 * Root/AnimPivot/Overlay hierarchy, Frame sizes camera, texture and UI rect from mesh bounds, and
 * Tick turns hover into tilt, scale and outline colour each frame before deciding whether the
 * camera renders. Invalidate only extends a render deadline; budgeted rigs then join a static
 * wanting list that ScheduleFrame trims to RenderBudget cameras per frame. Slot ownership, the
 * texture pool, the ref-counted light and the invalidation generation are static state shared by
 * all rigs, and Cleanup unwinds this rig's share of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RoguelikeMode.Roguelike.UI
{
    // One preview character card's private render rig: a RenderTexture camera (or a shared
    // stage tile) framing the card's mesh, plus the sprite labels placed over it.
    //
    // Rigs sit far below the world on their own RigLayer, so no real camera sees them; each
    // rig camera renders at depth -50. All live rigs share one light through a ref count.
    //
    // Lifecycle is explicit: the owning screen calls Allocate -> Frame -> Cleanup. A card
    // recycled out of a list skips Start/OnDestroy, so call Cleanup from whatever rebuilds it.
    public class PreviewRig
    {
        // ---- configuration ------------------------------------------------------------

        // Caps how many budgeted rig cameras may render in one frame.
        public static int RenderBudget = 6;

        // One column per slot, parked far below the world.
        public static readonly Vector3 RigBasePosition = new Vector3(9000f, -9000f, 9000f);
        /// <summary>
        /// Slot n sits at RigBasePosition plus n*150 along +X (slot 3 at x 9450), with reserved
        /// cells one step lower, so a rig camera's far clip must stay below this distance or a
        /// neighbour enters view; BuildCamera warns past 135.
        /// </summary>
        public const float RigSpacing = 150f;

        /// <summary>
        /// Rotation whose forward points straight down world Y with its up axis toward -Z.
        /// </summary>
        public static readonly Quaternion TablePose = Quaternion.LookRotation(Vector3.down, Vector3.back);

        public static readonly Color LabelColor = new Color(1f, 1f, 1f, 0.9f);

        // ---- framing ------------------------------------------------------------------

        public const int RigLayer = 22;

        /// <summary>
        /// Slots past this count are still handed out; ClaimSlot only logs a single warning the
        /// first time the list grows beyond it.
        /// </summary>
        const int SlotWarnCount = 256; // more than this simultaneously open preview rigs
        static bool warnedSlots;

        /// <summary>
        /// Vertical field of view; Frame picks the camera distance so 1.4 times the bounds' height
        /// fills it.
        /// </summary>
        public const float CameraFovDeg = 25f;
        /// <summary>
        /// The 1.4 factor written into the framing maths equals 1 + FramePadding but is a literal;
        /// in the code here this constant only enters the flame height.
        /// </summary>
        public const float FramePadding = 0.4f;
        public const float SideExtraFrac = 0.45f;
        /// <summary>
        /// Default texture height; Frame and RtSize clamp any requested height to at least 64
        /// pixels.
        /// </summary>
        public const int RtHeight = 768;
        /// <summary>
        /// AcquireRt raises a sample count below 1 to 1, and RtKey clamps it to 1..255.
        /// </summary>
        public const int DefaultMsaa = 4;

        /// <summary>
        /// Unity renders lower-depth cameras first, so rig textures refresh before cameras of
        /// higher depth draw them in the same frame.
        /// </summary>
        public const float RigCameraDepth = -50f;

        public const float SurfaceOffsetFrac = 0.01f;

        // ---- post-process (outline, tint) ----

        public const float OutlineWidth = 0.03f;
        /// <summary>
        /// Pixels subtracted from the flame height computed in BuildCamera.
        /// </summary>
        const float FlameRingSlackPx = 4f;

        /// <summary>
        /// The shadow is the card's own texture multiplied by black at this alpha, so it draws as a
        /// translucent silhouette.
        /// </summary>
        public const float ShadowAlpha = 0.6f;

        // ---- state + lifecycle --------------------------------------------------------

        const string HoverSoundRefFallback = "UI/Hover";

        /// <summary>
        /// Must carry the RectTransform read by the constructor and the RawImage that Frame and
        /// BuildShadow fill without a null check.
        /// </summary>
        readonly MonoBehaviour host;
        readonly RectTransform rectTr;
        RectTransform shadowRt;
        /// <summary>
        /// Invisible raycast target; the main RawImage has raycastTarget off, so this rect alone
        /// takes pointer hits.
        /// </summary>
        RectTransform hitArea;
        StageTile stageTile; // set by UseStage before Frame; null falls back to the per-rig camera

        const float LightIntensity = 1.1f;
        /// <summary>
        /// A directional light's direction alone sets its lighting, so the position ClaimLight
        /// gives it has no effect.
        /// </summary>
        static readonly Vector3 LightEuler = new Vector3(50f, -30f, 0f);

        // How long a camera keeps rendering after its last invalidation.
        public const float RenderHoldSec = 0.5f;
        /// <summary>
        /// Hold used by Frame, twice RenderHoldSec, so a freshly built rig keeps rendering for a
        /// full second.
        /// </summary>
        public const float BuildHoldSec = 1f;

        /// <summary>
        /// Settle thresholds: once within them, the lerps in Tick and TickLabels snap to the goal
        /// so values stop changing and renders can lapse.
        /// </summary>
        const float TiltSettleDeg = 0.02f;
        const float ScaleSettle = 0.0005f;
        const float ColorSettle = 1f / 512f;
        const float LabelSettle = 0.0005f;

        /// <summary>
        /// Cap on idle textures over all size keys; ReleaseRt destroys instead of pooling once it
        /// is reached.
        /// </summary>
        const int RtPoolMax = 48;
        static int rtPooled; // pool entries, total across keys

        /// <summary>
        /// Host rect height in UI units; Frame sets the host width to this times the side aspect.
        /// </summary>
        public const float RigUiHeight = 668f;

        public const float HoverTiltDeg = 8f;
        public const float HoverScale = 1.06f;
        public const float AnimLerpSpeed = 10f;

        /// <summary>
        /// Static, so the far-clip warning fires once in total rather than once per rig.
        /// </summary>
        static bool warnedFarClip;

        static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Built by the first ClaimLight and destroyed when Cleanup drops lightRefCount to zero; if
        /// it is destroyed some other way, the next ClaimLight rebuilds it and restarts the count.
        /// </summary>
        static Light sharedLight;
        static int lightRefCount;

        public static Light SharedLight { get { return sharedLight; } }

        /// <summary>
        /// True only between this rig's ClaimLight and Cleanup, so Cleanup never decrements the
        /// shared count for a rig that took no reference.
        /// </summary>
        bool lightClaimed;
        /// <summary>
        /// Set by SetRendering(false); suspended rigs leave scheduling and their cameras are
        /// disabled.
        /// </summary>
        bool suspended;
        /// <summary>
        /// Set only when Allocate hands out a slot; such rigs go through ScheduleFrame, while
        /// reserved rigs toggle their camera directly in ApplyRenderState.
        /// </summary>
        bool budgeted;
        /// <summary>
        /// Mirrors membership in the wanting list, so Want never adds a rig twice.
        /// </summary>
        bool wanted;

        // Bumped by InvalidateAll; a rig whose generation is older force-renders.
        static int invalidateGeneration;
        /// <summary>
        /// Copied from invalidateGeneration in Frame; ApplyRenderState compares the two to catch
        /// InvalidateAll calls made since.
        /// </summary>
        int seenGeneration;

        /// <summary>
        /// Index is the slot number; a null entry, or one whose rig has no Root, is free for
        /// ClaimSlot to reuse.
        /// </summary>
        static readonly List<PreviewRig> slotOwners = new List<PreviewRig>();
        int slot = -1;

        public int Slot { get { return slot; } }

        /// <summary>
        /// Rigs asking for camera time; candidates is scratch space for ScheduleFrame, static so
        /// each frame reuses it instead of allocating.
        /// </summary>
        static readonly List<PreviewRig> wanting = new List<PreviewRig>();
        static readonly List<PreviewRig> candidates = new List<PreviewRig>();
        /// <summary>
        /// Cached delegate so List.Sort does not allocate a new one every frame.
        /// </summary>
        static readonly Comparison<PreviewRig> byLastRendered = CompareLastRendered;

        /// <summary>
        /// Frame number on which the rig must render regardless of budget; -1 means none.
        /// </summary>
        int mustRenderFrame = -1;
        /// <summary>
        /// Last frame the scheduler enabled this camera; -1 means never, which ScheduleFrame treats
        /// as a must-render.
        /// </summary>
        int lastRenderedFrame = -1;

        /// <summary>
        /// Resolved once by PlayHoverSound and reused afterwards, even when it ended as the
        /// fallback.
        /// </summary>
        static string hoverSoundRef;
        static bool hoverSoundWarned;

        // UI units per world unit.
        public float UiPerWorld { get; private set; }

        /// <summary>
        /// Root sits at the allocated position, AnimPivot under it carries tilt and inner rotation,
        /// and Overlay under AnimPivot holds labels.
        /// </summary>
        public Transform Root { get; private set; }
        public Transform AnimPivot { get; private set; }
        /// <summary>
        /// Created with world identity, so children placed in world coordinates afterwards follow
        /// AnimPivot's rotation.
        /// </summary>
        public Transform Overlay { get; private set; }
        /// <summary>
        /// Null for staged rigs, which draw through the shared stage instead.
        /// </summary>
        public Camera Camera { get; private set; }
        /// <summary>
        /// Pooled texture this rig holds until Cleanup returns it through ReleaseRt; null for
        /// staged rigs.
        /// </summary>
        public RenderTexture Rt { get; private set; }

        int rtPixelHeight = RtHeight;
        public bool Staged { get { return stageTile != null; } }

        public Vector3 Position { get; private set; }
        /// <summary>
        /// Bounds passed to Frame; UiRect measures from its centre.
        /// </summary>
        public Bounds Framing { get; private set; }
        public Rect FullRect { get; private set; }
        /// <summary>
        /// Unpadded card size in UI units: VisibleUiHeight tall and that times the bounds' aspect
        /// wide.
        /// </summary>
        public Vector2 VisibleSize { get; private set; }

        public CardOutlinePost OutlinePost { get; private set; }
        public RtTintPost TintPost { get; private set; }
        // Tick wrote something this frame (rotation, outline colour).
        public bool ChangedThisFrame { get; private set; }
        public RectTransform HitArea { get { return hitArea; } }
        public RectTransform ShadowRt { get { return shadowRt; } }

        /// <summary>
        /// Current, possibly mid-lerp, outline colour before the keep factor is applied.
        /// </summary>
        Color outlineColor = OutlineIdleColor;
        /// <summary>
        /// PushOutlineColor multiplies RGB by this and keeps alpha, so 0 gives a black outline at
        /// full opacity.
        /// </summary>
        float outlineKeep = 1f; // 0..1 of outlineColor source
        /// <summary>
        /// Hover tilt lerped in Tick, held apart from AnimPivot so the caller's inner rotation can
        /// be composed on top each frame.
        /// </summary>
        Quaternion tiltRotation = Quaternion.identity;
        /// <summary>
        /// Materials this rig created or instanced; Cleanup destroys every entry.
        /// </summary>
        public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Unscaled-time deadline for rendering; Invalidate only ever moves it later.
        /// </summary>
        float renderUntil = -1f;

        public bool IsRendering {
            get {
                if (stageTile != null) return stageTile.IsRendering;
                return Camera != null && Camera.enabled;
            }
        }

        public const float TextMaxSizeFrac = 0.62f;
        /// <summary>
        /// AddText caps the font at worldH * 10 * 0.62, so a 0.5-unit-tall box tops out at size
        /// 3.1.
        /// </summary>
        public const float TmpWorldFontScale = 10f;

        /// <summary>
        /// Icon size and gap are fractions of the label height; at height 1 the icon is 0.85 and
        /// the gap 0.25.
        /// </summary>
        public const float LabelIconHeightFrac = 0.85f;
        public const float LabelIconGapFrac = 0.25f;

        public const float CenterLabelIconGapFrac = 0.06f;
        /// <summary>
        /// Queue 3500 comes after Unity's transparent queue of 3000, so raised labels draw over the
        /// card's materials.
        /// </summary>
        public const int TopRenderQueue = 3500;
        public const int TopSortingOrder = 100;

        public readonly List<SlideLabel> SlideLabels = new List<SlideLabel>();

        public PreviewRig(MonoBehaviour host)
        {
            this.host = host;
            rectTr = host.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Idle textures keyed by RtKey(width, height, msaa), a stack per key so the most recently
        /// released is reused first.
        /// </summary>
        static readonly Dictionary<long, Stack<RenderTexture>> rtPool = new Dictionary<long, Stack<RenderTexture>>();

        /// <summary>
        /// Returns false when RigStage has no tile, leaving the rig on its own camera path; call it
        /// before Allocate and Frame, which both branch on the tile.
        /// </summary>
        public bool UseStage(Vector3 boundsSize, int rtHeight, int msaa)
        {
            Vector2Int size = RtSize(boundsSize, rtHeight);
            // World units per pixel over the padded height: bounds 2 units tall at 768 px give 2 *
            // 1.4 / 768 ≈ 0.00365.
            float unitsPerPixel = boundsSize.y * 1.4f / size.y;
            stageTile = RigStage.TryAcquire(size.x, size.y, msaa, unitsPerPixel);
            return stageTile != null;
        }
        // The single source of truth for the rig RT aspect: BuildCamera and UseStage both read this.
        public static Vector2Int RtSize(Vector3 boundsSize, int rtHeight)
        {
            int height = Mathf.Max(64, rtHeight);
            // Width is the bounds' aspect times 1.9: bounds 1 x 2 at 768 px give 0.95 and a 730 x
            // 768 texture; zero-height bounds fall back to 0.7, giving 1021 px.
            float aspect = (boundsSize.y > 0f ? boundsSize.x / boundsSize.y : 0.7f) * 1.9f;
            return new Vector2Int(Mathf.Max(8, Mathf.RoundToInt(height * aspect)), height);
        }

        // ---- rig registry -------------------------------------------------------------

        public Vector3 Allocate(string namePrefix)
        {
            // Staged rigs take the tile's centre and no slot, so they stay out of budgeted
            // scheduling.
            if (stageTile != null) return AllocateAt(stageTile.Center, namePrefix + "Stage" + stageTile.Page.Index + "_" + stageTile.Index);
            slot = ClaimSlot();
            budgeted = true;
            return AllocateAt(RigBasePosition + Vector3.right * (slot * RigSpacing), namePrefix + slot);
        }

        // Nobody ever sees a rejection; the warning exists so a real leak is findable.
        int ClaimSlot()
        {
            // Takes the first free index, so columns stay packed near the base position.
            for (int i = 0; i < slotOwners.Count; i++)
            {
                PreviewRig owner = slotOwners[i];
                // A rig with a live Root still owns its slot; an owner without one has been
                // cleaned up.
                if (owner != null && owner.Root != null) continue;
                // The displaced owner forgets the slot, so its later FreeSlot cannot clear the new
                // owner's entry.
                if (owner != null) owner.slot = -1;
                slotOwners[i] = this;
                return i;
            }
            slotOwners.Add(this);
            if (slotOwners.Count > SlotWarnCount && !warnedSlots)
            {
                warnedSlots = true;
                Log.Warn("More than " + SlotWarnCount + " live rig slots; rigs may be leaking.");
            }
            return slotOwners.Count - 1;
        }

        void FreeSlot()
        {
            if (slot < 0) return;
            // Clears the entry only if this rig still owns it, since ClaimSlot may have handed it
            // on.
            if (slot < slotOwners.Count && slotOwners[slot] == this) slotOwners[slot] = null;
            slot = -1;
        }

        // Reserved cells step right from the base, one level below the slot strip.
        public Vector3 AllocateReserved(string name, int index)
        {
            // Index 2 lands at (9300, -9150, 9000); reserved rigs get no slot and no budget, and
            // keeping indices distinct is left to the caller.
            return AllocateAt(RigBasePosition + Vector3.down * RigSpacing + Vector3.right * (index * RigSpacing), name);
        }

        Vector3 AllocateAt(Vector3 position, string name)
        {
            Position = position;
            Root = new GameObject(name).transform;
            Root.position = Position;
            AnimPivot = new GameObject("AnimPivot").transform;
            AnimPivot.SetParent(Root, false);
            Overlay = new GameObject("FaceOverlay").transform;
            // worldPositionStays keeps Overlay's pose; the next two lines then pin it to the rig
            // position with no rotation.
            Overlay.SetParent(AnimPivot, true); // stay world-identity
            Overlay.position = Position;
            Overlay.rotation = Quaternion.identity;
            return Position;
        }

        /// <summary>
        /// Needs Allocate first and, for a tile, UseStage before that; rtWidth 0 lets RtSize derive
        /// the width, and the staged path ignores withTint, msaa and rtWidth.
        /// </summary>
        public void Frame(Bounds bounds, int rtHeight, bool withTint, int msaa = DefaultMsaa, int rtWidth = 0)
        {
            float uiHeight = RigUiHeight;
            rtPixelHeight = Mathf.Max(64, rtHeight);
            Framing = bounds;

            float aspect = bounds.size.y > 0f ? bounds.size.x / bounds.size.y : 0.7f;
            float sideAspect = aspect * 1.9f;
            // At this distance half the vertical FOV spans 1.4 times the bounds' half height:
            // extents.y 1 gives 1 / tan(12.5°) * 1.4 ≈ 6.32 units from the near face.
            float cameraDist = bounds.extents.y / Mathf.Tan(CameraFovDeg * 0.5f * Mathf.Deg2Rad) * 1.4f;
            if (stageTile != null)
            {
                // Same radius formula as BuildCamera: 0.03 * (768 / 1.4) * 0.5 ≈ 8.2 px for a 768
                // px texture.
                stageTile.RadiusPx = OutlineWidth * (rtPixelHeight / 1.4f) * 0.5f;
                stageTile.StrokeColor = outlineColor;
            }
            else BuildCamera(bounds, cameraDist, withTint, msaa, rtWidth);

            // Marks the current generation as seen, so the first ApplyRenderState does not force a
            // second render.
            seenGeneration = invalidateGeneration;
            // Resetting to -1 makes ScheduleFrame render this rig outside the budget on its next
            // pass.
            lastRenderedFrame = -1;
            mustRenderFrame = -1;
            InvalidateNow(BuildHoldSec);
            ClaimLight();
            // Runs after the camera and all children exist, moving the whole rig onto the layer
            // the rig camera and light cull to.
            SetLayerRecursively(Root.gameObject, RigLayer);

            RawImage image = host.GetComponent<RawImage>();
            image.texture = ViewTexture;
            image.uvRect = ViewUvRect;
            image.color = Color.white;
            image.raycastTarget = false;

            // Host width uses the 1.9 side aspect while VisibleSize uses the plain aspect, so the
            // image is wider than the card it frames.
            rectTr.sizeDelta = new Vector2(uiHeight * sideAspect, uiHeight);
            float visibleH = VisibleUiHeight;
            VisibleSize = new Vector2(visibleH * aspect, visibleH);
            // Bounds 2 units tall give 668 / 2.8 ≈ 238.6 UI units per world unit; zero-height
            // bounds fall back to 1.
            UiPerWorld = bounds.size.y > 0f ? uiHeight / (bounds.size.y * 1.4f) : 1f;
            FullRect = UiRect(bounds);
        }

        void BuildCamera(Bounds bounds, float dist, bool withTint, int msaa, int rtWidth)
        {
            GameObject go = new GameObject("RigCamera", typeof(Camera));
            go.transform.SetParent(Root, false);
            // The camera sits behind the bounds on -Z and looks along +Z, so dist is measured from
            // the bounds' near face.
            go.transform.position = bounds.center - Vector3.forward * (bounds.extents.z + dist);

            Camera = go.GetComponent<Camera>();
            Camera.depth = RigCameraDepth;
            go.AddComponent<CardRigLighting>();
            if (withTint) TintPost = RtTintPost.Attach(Camera);
            OutlinePost = CardOutlinePost.Attach(Camera);
            // Without an outline post HasOutline reports false and the outline setters do nothing.
            if (OutlinePost != null)
            {
                OutlinePost.StrokeColor = outlineColor;
                OutlinePost.RadiusPx = OutlineWidth * (rtPixelHeight / 1.4f) * 0.5f;
                // Half the padding band less the slack: (768 * 0.4 / 1.4) * 0.5 - 4 ≈ 105.7 px.
                OutlinePost.FlameHeightPx = rtPixelHeight * FramePadding / 1.4f * 0.5f - FlameRingSlackPx;
                OutlinePost.FlameColor = outlineColor;
                OutlinePost.Apply();
            }

            Camera.fieldOfView = CameraFovDeg;
            // Near plane at a tenth of the distance; the far plane adds twice the bounds' depth
            // and a 50% margin, so dist 6.3 and depth 1 give 12.45.
            Camera.nearClipPlane = dist * 0.1f;
            float farDist = (dist + bounds.size.z * 2f) * 1.5f;
            Camera.farClipPlane = farDist;
            // 135 is RigSpacing less 15; past it, a neighbour 150 units along X may fall inside
            // the view. Warned once.
            if (farDist >= RigSpacing - 15f && !warnedFarClip)
            {
                warnedFarClip = true;
                Log.Warn("Rig far clip " + farDist + " nears the rig spacing " + RigSpacing
                    + "; neighbouring cards may show through.");
            }
            Camera.cullingMask = 1 << RigLayer;
            Camera.clearFlags = CameraClearFlags.SolidColor;
            // Transparent black clear, so only the mesh carries alpha into the RawImage and its
            // shadow.
            Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            Camera.allowHDR = false;
            Camera.useOcclusionCulling = false;
            // Width comes from RtSize unless given, so per-rig and staged textures share one
            // aspect.
            Rt = AcquireRt(rtWidth > 0 ? rtWidth : RtSize(bounds.size, rtPixelHeight).x, rtPixelHeight, msaa);
            Camera.targetTexture = Rt;
        }

        Texture ViewTexture
        {
            // The host image and the shadow both read texture and UV rect through these, so a
            // staged rig shows only its tile of the atlas.
            get { return stageTile != null ? (Texture)stageTile.Atlas : Rt; }
        }

        Rect ViewUvRect
        {
            get { return stageTile != null ? stageTile.UvRect : new Rect(0f, 0f, 1f, 1f); }
        }

        // World bounds -> rect in the host's UI space, relative to the framed centre.
        public Rect UiRect(Bounds b)
        {
            // Only X and Y are used; bounds equal to Framing give a rect centred on the origin.
            Vector2 min = (Vector2)(b.min - Framing.center) * UiPerWorld;
            Vector2 size = (Vector2)b.size * UiPerWorld;
            return new Rect(min, size);
        }

        /// <summary>
        /// Centred anchors on the host, so rect is in the same space UiRect and FullRect produce.
        /// </summary>
        public void BuildHitArea(Rect rect)
        {
            GameObject go = new GameObject("HitArea", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(host.transform, false);
            hitArea = go.GetComponent<RectTransform>();
            hitArea.anchorMin = hitArea.anchorMax = hitArea.pivot = new Vector2(0.5f, 0.5f);
            hitArea.anchoredPosition = rect.center;
            hitArea.sizeDelta = rect.size;
            Image image = go.GetComponent<Image>();
            // Fully transparent but a raycast target, so the area takes pointer events without
            // drawing.
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;
        }

        public void BuildShadow(RectTransform shadowParent)
        {
            // No parent means no shadow; shadowRt stays null and SyncShadow and Tick skip it.
            if (shadowParent == null) return;
            GameObject go = new GameObject("RigShadow", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(shadowParent, false);
            shadowRt = go.GetComponent<RectTransform>();
            shadowRt.anchorMin = shadowRt.anchorMax = shadowRt.pivot = new Vector2(0.5f, 0.5f);
            // Copies the host size once, so this must come after Frame has set it.
            shadowRt.sizeDelta = rectTr.sizeDelta;
            RawImage image = go.GetComponent<RawImage>();
            image.texture = ViewTexture;
            image.uvRect = ViewUvRect;
            image.color = new Color(0f, 0f, 0f, ShadowAlpha);
            image.raycastTarget = false;
            SyncShadow();
        }

        public void SyncShadow()
        {
            if (shadowRt == null || rectTr == null) return;
            shadowRt.localScale = host.transform.localScale;
            // The offset scales with the host's X scale: at hover scale 1.06, (12, -16) becomes
            // (12.72, -16.96).
            shadowRt.anchoredPosition = rectTr.anchoredPosition + ShadowOffset * host.transform.localScale.x;
        }

        /// <summary>
        /// Staged rigs also deactivate their Root while suspended, hiding their meshes from the
        /// shared stage; turning rendering on forces a render this frame.
        /// </summary>
        public void SetRendering(bool on)
        {
            suspended = !on;
            if (stageTile != null)
            {
                stageTile.Suspended = suspended;
                if (Root != null) Root.gameObject.SetActive(on);
            }
            if (on) InvalidateNow();
            ApplyRenderState();
        }

        // Keeps the rig rendering for at least holdSec from now.
        public void Invalidate(float holdSec = RenderHoldSec)
        {
            float until = Time.unscaledTime + holdSec;
            // A shorter hold never cuts an earlier longer one.
            if (until > renderUntil) renderUntil = until;
            if (stageTile != null)
            {
                // A suspended staged rig still moves renderUntil but does not wake its tile.
                if (!suspended) stageTile.Invalidate(holdSec);
                return;
            }
            if (budgeted)
            {
                // Budgeted cameras are enabled only by ScheduleFrame, so here the rig just asks
                // for time.
                Want();
                return;
            }
            // Unbudgeted cameras turn on at once; ApplyRenderState turns them off after
            // renderUntil passes.
            if (Camera != null && !suspended && !Camera.enabled) Camera.enabled = true;
        }

        public void InvalidateNow(float holdSec = RenderHoldSec)
        {
            Invalidate(holdSec);
            // Also pins the rig to render this exact frame, outside RenderBudget.
            mustRenderFrame = Time.frameCount;
        }

        void Want()
        {
            // Staged rigs have no Camera, so they never enter the list.
            if (Camera == null || suspended || wanted) return;
            wanted = true;
            wanting.Add(this);
            RoguelikeRunner.Ensure();
        }

        void Unschedule()
        {
            if (!wanted) return;
            wanted = false;
            wanting.Remove(this);
        }

        // Once per frame: rigs that must render this frame always do; the rest share
        // RenderBudget, least recently rendered first.
        public static void ScheduleFrame()
        {
            if (wanting.Count == 0) return;
            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            candidates.Clear();
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = wanting.Count - 1; i >= 0; i--)
            {
                PreviewRig rig = wanting[i];
                // Unity's null check is true for a destroyed camera, so dead rigs leave the list
                // here.
                if (rig.Camera == null)
                {
                    rig.wanted = false;
                    wanting.RemoveAt(i);
                }
                else if (rig.suspended || now > rig.renderUntil)
                {
                    if (rig.Camera.enabled) rig.Camera.enabled = false;
                    rig.wanted = false;
                    wanting.RemoveAt(i);
                }
                else if (rig.mustRenderFrame == frame || rig.lastRenderedFrame < 0)
                {
                    if (!rig.Camera.enabled) rig.Camera.enabled = true;
                    rig.lastRenderedFrame = frame;
                }
                else candidates.Add(rig);
            }
            // Sorts only when over budget, oldest lastRenderedFrame first: with budget 6 and 10
            // candidates, the six rendered longest ago are enabled and four disabled, and a
            // disabled camera's texture keeps its last image.
            if (candidates.Count > RenderBudget) candidates.Sort(byLastRendered);
            for (int i = 0; i < candidates.Count; i++)
            {
                PreviewRig rig = candidates[i];
                bool render = i < RenderBudget;
                // A camera left enabled renders every frame until a later pass or ApplyRenderState
                // turns it off.
                if (rig.Camera.enabled != render) rig.Camera.enabled = render;
                if (render) rig.lastRenderedFrame = frame;
            }
            candidates.Clear();
        }

        static int CompareLastRendered(PreviewRig a, PreviewRig b)
        {
            int order = a.lastRenderedFrame.CompareTo(b.lastRenderedFrame);
            // Ties by slot keep the order stable, so equally stale rigs take turns in a fixed
            // order.
            return order == 0 ? a.slot.CompareTo(b.slot) : order;
        }

        /// <summary>
        /// Each rig sees the new generation on its next ApplyRenderState; staged tiles are
        /// invalidated through RigStage.
        /// </summary>
        public static void InvalidateAll() {
            invalidateGeneration++;
            RigStage.InvalidateAll();
        }

        void ApplyRenderState()
        {
            // Staged rigs have no camera and stop here; their tile keeps its own state.
            if (Camera == null) return;
            if (seenGeneration != invalidateGeneration)
            {
                seenGeneration = invalidateGeneration;
                InvalidateNow();
            }
            if (budgeted)
            {
                if (suspended)
                {
                    if (Camera.enabled) Camera.enabled = false;
                    Unschedule();
                }
                else if (Time.unscaledTime <= renderUntil) Want();
            }
            else
            {
                // Unbudgeted rigs, such as reserved cells, are enabled exactly while unsuspended
                // and within the hold.
                bool want = !suspended && Time.unscaledTime <= renderUntil;
                if (Camera.enabled != want) Camera.enabled = want;
            }
        }

        /// <summary>
        /// Hides the images only; the camera and its scheduling are untouched.
        /// </summary>
        public void HideWithShadow()
        {
            RawImage image = host.GetComponent<RawImage>();
            if (image != null) image.enabled = false;
            if (shadowRt != null) shadowRt.gameObject.SetActive(false);
        }

        public static Bounds ComputeBounds(Transform root)
        {
            // Includes inactive children, and Renderer.bounds are world-space boxes, so the result
            // is world-aligned.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) throw new Exception(root.name + " has no renderers");
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        static RenderTexture AcquireRt(int width, int height, int msaa)
        {
            // One sample is the lowest valid antiAliasing value.
            msaa = Mathf.Max(1, msaa);
            Stack<RenderTexture> idle;
            if (rtPool.TryGetValue(RtKey(width, height, msaa), out idle))
            {
                while (idle.Count > 0)
                {
                    // Every pop lowers the shared count, whether the entry is reused or discarded.
                    RenderTexture pooled = idle.Pop();
                    rtPooled--;
                    // Entries that were destroyed or lost their GPU storage are skipped rather
                    // than reused.
                    if (pooled != null && pooled.IsCreated()) return pooled;
                    if (pooled != null) UnityEngine.Object.Destroy(pooled);
                }
            }
            RenderTexture rt = new RenderTexture(width, height, 24)
            {
                antiAliasing = msaa
            };
            rt.Create();
            return rt;
        }

        static void ReleaseRt(RenderTexture rt)
        {
            if (rt == null) return;
            // Full pool or lost storage: destroy the texture instead of pooling it.
            if (rtPooled >= RtPoolMax || !rt.IsCreated())
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                return;
            }
            Stack<RenderTexture> idle;
            long key = RtKey(rt.width, rt.height, rt.antiAliasing);
            if (!rtPool.TryGetValue(key, out idle))
                rtPool[key] = idle = new Stack<RenderTexture>();
            idle.Push(rt);
            rtPooled++;
        }

        static long RtKey(int width, int height, int msaa)
        {
            // Width from bit 40, height in bits 8 to 39, sample count in the low byte, so 730 x
            // 768 and 768 x 730 at 4x get different keys.
            return ((long)width << 40) | ((long)height << 8) | (uint)Mathf.Clamp(msaa, 1, 255);
        }

        /// <summary>
        /// Textures still held by live rigs are untouched and return to the emptied pool on their
        /// Cleanup.
        /// </summary>
        public static void TrimRtPool()
        {
            foreach (Stack<RenderTexture> idle in rtPool.Values)
                while (idle.Count > 0)
                {
                    RenderTexture pooled = idle.Pop();
                    if (pooled == null) continue;
                    pooled.Release();
                    UnityEngine.Object.Destroy(pooled);
                }
            rtPool.Clear();
            rtPooled = 0;
            RigStage.TrimEmpty();
        }

        // One light for every live rig, culled to the rig layer.
        void ClaimLight()
        {
            // Unity's null check is also true for a destroyed light, so the count restarts with
            // the new one.
            if (sharedLight == null)
            {
                lightRefCount = 0;
                GameObject go = new GameObject("CardRigLight", typeof(Light));
                go.transform.position = RigBasePosition;
                go.transform.rotation = Quaternion.Euler(LightEuler);
                sharedLight = go.GetComponent<Light>();
                sharedLight.type = LightType.Directional;
                sharedLight.intensity = LightIntensity;
                // Limits the light to rig-layer objects, so it lights no world geometry.
                sharedLight.cullingMask = 1 << RigLayer;
                sharedLight.shadows = LightShadows.None;
                go.layer = RigLayer;
            }
            lightRefCount++;
            lightClaimed = true;
        }

        /// <summary>
        /// Searches the root and all descendants, inactive ones included, returning the first match
        /// or null.
        /// </summary>
        public static Transform FindChild(Transform root, string childName)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == childName) return t;
            }
            return null;
        }

        public static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform) SetLayerRecursively(child.gameObject, layer);
        }

        /// <summary>
        /// With a loader the sprite may arrive later, when it is fitted and the rig invalidated;
        /// without one the renderer stays empty until the caller assigns a sprite.
        /// </summary>
        public SpriteRenderer AddSprite(Transform parent, string spriteName, Vector3 worldPos, float targetW, float targetH, Color color, Action<Action<Sprite>> loader = null)
        {
            GameObject go = new GameObject(spriteName, typeof(SpriteRenderer));
            go.transform.SetParent(parent, false);
            go.layer = RigLayer;
            go.transform.position = worldPos;
            SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
            sr.color = color;
            if (loader != null)
            {
                // The callback checks the host and renderer first, so a sprite arriving after the
                // card was destroyed is dropped.
                MonoBehaviour self = host;
                loader(delegate(Sprite sprite) {
                    if (self == null || sr == null || sprite == null) return;
                    sr.sprite = sprite;
                    FitSprite(sr, targetW, targetH);
                    Invalidate();
                });
            }
            return sr;
        }

        // Scales the sprite to fit inside targetW x targetH world units.
        public static void FitSprite(SpriteRenderer sr, float targetW, float targetH)
        {
            if (sr == null || sr.sprite == null) return;
            Vector3 size = sr.sprite.bounds.size;
            if (size.x <= 0f || size.y <= 0f) return;
            // Uniform scale from the tighter axis: a 2 x 1 sprite in a 1 x 1 box gets 0.5 and
            // shows as 1 x 0.5.
            float fit = Mathf.Min(targetW / size.x, targetH / size.y);
            Transform tr = sr.transform;
            tr.localScale = Vector3.one * fit;
        }

        // White square for solid-colour fills (frames, bars).
        public Sprite SolidSprite()
        {
            return ProceduralSprites.Solid(Color.white, 1, 1f);
        }

        public void PrepareRenderers(Transform root, bool meshOnly)
        {
            // Stage tiles share one camera, so the LOD is forced rather than camera-driven.
            if (stageTile != null)
                foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) group.ForceLOD(0);
            // meshOnly restricts the pass to MeshRenderers, skipping skinned meshes, sprites and
            // text.
            Renderer[] all = meshOnly ? root.GetComponentsInChildren<MeshRenderer>(true) : root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in all)
            {
                // Probes are switched off so scene light and reflection probes do not shade the
                // rig.
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null) skinned.updateWhenOffscreen = true;
                // Reading Renderer.materials gives this renderer its own material instances; Owned
                // records them so Cleanup destroys them.
                foreach (Material material in r.materials)
                {
                    Owned.Add(material);
                    // A translucent _Color is made fully opaque, keeping its RGB.
                    if (material.HasProperty(ColorId) && material.color.a < 1f)
                    {
                        Color clean = material.color;
                        material.color = new Color(clean.r, clean.g, clean.b, 1f);
                    }
                }
            }
        }

        public static bool ScreenToLocal(RectTransform rect, Canvas canvas, Vector2 screen, out Vector2 local)
        {
            // Overlay canvases need a null camera for the conversion; other render modes use the
            // canvas's world camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, cam, out local);
        }

        public TextMeshPro AddText(Transform parent, string textName, string content, Color color, Vector3 worldPos, float worldW, float worldH, TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool wrap = false, float maxFontSize = -1f)
        {
            GameObject go = new GameObject(textName, typeof(TextMeshPro));
            go.transform.SetParent(parent, false);
            go.layer = RigLayer;
            go.transform.position = worldPos;
            TextMeshPro tmp = go.GetComponent<TextMeshPro>();
            TMP_FontAsset font = MenuButtons.GetMenuFont();
            if (font != null) tmp.font = font;
            // A font-only swap can leave a non-distance-field material on the text; give it one.
            if (tmp.fontSharedMaterial == null || !tmp.fontSharedMaterial.shader.name.Contains("Distance Field"))
            {
                // If Shader.Find finds nothing, the existing material stays.
                Shader df = Shader.Find("TextMeshPro/Distance Field");
                if (df != null && tmp.font != null)
                {
                    Material material = new Material(df);
                    material.SetTexture("_MainTex", tmp.font.atlasTexture);
                    Owned.Add(material);
                    tmp.fontSharedMaterial = material;
                }
            }
            tmp.text = content;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.enableWordWrapping = wrap;
            // Auto-sizing shrinks text to fit the box, never below 0.05 and never above the
            // computed maximum.
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.05f;
            tmp.fontSizeMax = maxFontSize > 0f ? maxFontSize : worldH * TmpWorldFontScale * TextMaxSizeFrac;
            // A 3D TextMeshPro rect is in world units, so the box is worldW by worldH.
            tmp.rectTransform.sizeDelta = new Vector2(worldW, worldH);
            return tmp;
        }

        // Shifts the label by half the icon+gap width and places the icon beside its glyphs.
        public SpriteRenderer AttachLabelIcon(TextMeshPro tmp, Sprite sprite, Color color, bool leading, float labelHeight, ref Vector3 shownWorld, float gapFrac = LabelIconGapFrac)
        {
            // Forces layout now so textBounds matches the current text before measuring.
            tmp.ForceMeshUpdate();
            Bounds glyphs = tmp.textBounds;

            float iconSize = labelHeight * LabelIconHeightFrac;
            float gap = labelHeight * gapFrac;
            // Height 1 with the default gap gives icon 0.85, gap 0.25 and shift 1.1; the text
            // moves 0.55 away from the icon side, keeping text plus icon centred.
            float shift = gap + iconSize;
            float sign = leading ? 0.5f : -0.5f;
            tmp.transform.position += Vector3.right * (sign * shift);
            // shownWorld moves the same amount, so a slide label built afterwards rests where the
            // shifted text is.
            shownWorld.x += sign * shift;

            // textBounds are local to the text, so measured before the move they still hold after
            // it.
            float glyphEdge = leading ? glyphs.min.x : glyphs.max.x;
            float inset = gap + iconSize * 0.5f;

            // The icon centre sits gap plus half an icon beyond the glyph edge, level with the
            // glyph centre: left of the text when leading, right when trailing.
            SpriteRenderer icon = AddSprite(tmp.transform, "LabelIcon", tmp.transform.position + new Vector3(glyphEdge + (leading ? -inset : inset), glyphs.center.y, 0f), iconSize, iconSize, color, null);
            icon.sprite = sprite;
            FitSprite(icon, iconSize, iconSize);
            return icon;
        }

        // Trailing icon sized from the visible glyphs' height, keeping the sprite's aspect.
        public SpriteRenderer AttachTextHeightIcon(TextMeshPro tmp, Sprite sprite, Color color, float gapFrac, float heightFrac = 1f)
        {
            tmp.ForceMeshUpdate();
            float bottom, top, right;
            GlyphExtents(tmp, out bottom, out top, out right);
            // The floor keeps the height positive for empty or flat text.
            float textHeight = Mathf.Max(0.0001f, top - bottom);
            float iconH = textHeight * heightFrac;
            Vector3 spriteSize = sprite != null ? sprite.bounds.size : Vector3.one;
            // Glyph height 0.4 with a 2 x 1 sprite gives a 0.4-tall, 0.8-wide icon; a null sprite
            // counts as square.
            float iconW = spriteSize.y > 0f ? iconH * spriteSize.x / spriteSize.y : iconH;
            float gap = textHeight * gapFrac;
            // With gapFrac 0.25 the gap is 0.1 and the text moves left by (0.1 + 0.8) / 2 = 0.45,
            // centring text and icon together.
            tmp.transform.position += Vector3.left * ((gap + iconW) * 0.5f);

            SpriteRenderer icon = AddSprite(tmp.transform, "LabelIcon", tmp.transform.position + new Vector3(right + gap + iconW * 0.5f, (bottom + top) * 0.5f, 0f), iconW, iconH, color, null);
            icon.sprite = sprite;
            FitSprite(icon, iconW, iconH);
            return icon;
        }

        // Extents of the visible characters; falls back to textBounds when none are visible.
        static void GlyphExtents(TextMeshPro tmp, out float bottom, out float top, out float right)
        {
            // Sentinels start inverted so the first visible character sets all three.
            bottom = float.MaxValue;
            top = float.MinValue;
            right = float.MinValue;
            TMP_TextInfo info = tmp.textInfo;
            for (int i = 0; info != null && i < info.characterCount; i++)
            {
                TMP_CharacterInfo ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                bottom = Mathf.Min(bottom, ch.bottomLeft.y);
                top = Mathf.Max(top, ch.topRight.y);
                right = Mathf.Max(right, ch.topRight.x);
            }
            // Still inverted means no character was visible, such as empty or all-space text.
            if (top < bottom)
            {
                Bounds bounds = tmp.textBounds;
                bottom = bounds.min.y;
                top = bounds.max.y;
                right = bounds.max.x;
            }
        }

        // Centred label with an optional trailing icon, both raised above other renderers.
        public TextMeshPro AddCenteredLabel(Transform parent, string labelName, string content, Sprite icon, Color color, Vector3 center, float width, float height, float maxFontSize, out SpriteRenderer iconRenderer)
        {
            TextMeshPro tmp = AddText(parent, labelName, content, color, center, width, height, TextAlignmentOptions.Center, false, maxFontSize);
            // Reading fontMaterial gives the text its own material instance, so raising its queue
            // leaves the shared font material alone.
            Material queued = tmp.fontMaterial;
            if (queued != null) { queued.renderQueue = TopRenderQueue; Owned.Add(queued); }
            RaiseToTop(tmp.renderer);
            iconRenderer = null;
            if (icon != null)
            {
                Vector3 shown = center;
                // Passes a copy of center, so the shifted resting point is discarded here.
                iconRenderer = AttachLabelIcon(tmp, icon, color, false, height, ref shown, CenterLabelIconGapFrac);
                // Renderer.material likewise instances the icon's material before its queue is
                // raised.
                Material queuedIcon = iconRenderer.material;
                if (queuedIcon != null) { queuedIcon.renderQueue = TopRenderQueue; Owned.Add(queuedIcon); }
                RaiseToTop(iconRenderer);
            }
            return tmp;
        }

        static void RaiseToTop(Renderer renderer)
        {
            if (renderer != null) renderer.sortingOrder = TopSortingOrder;
        }

        // Geometry readout of a label and its icon.
        public static Dictionary<string, object> DescribeLabelGeometry(TextMeshPro tmp, SpriteRenderer icon)
        {
            if (tmp == null)
            {
                return null;
            }
            tmp.ForceMeshUpdate(false, false);
            var b = tmp.textBounds;
            var data = new Dictionary<string, object>
            {
                { "textLeft", b.min.x },
                { "textRight", b.max.x },
                { "textWidth", b.size.x },
                { "rectWidth", tmp.rectTransform.rect.width },
                { "fontSize", tmp.fontSize },
            };
            if (icon != null)
            {
                var half = icon.sprite != null ? icon.sprite.bounds.extents.x * icon.transform.localScale.x : 0f;
                data["iconX"] = icon.transform.localPosition.x;
                data["iconHalfWidth"] = half;
                data["gap"] = icon.transform.localPosition.x - half - b.max.x;
            }
            return data;
        }

        /// <summary>
        /// Hidden and Current come from the label's localPosition while Shown is converted into
        /// Overlay space, so they agree only when the label is a direct child of Overlay, placed at
        /// its hidden spot.
        /// </summary>
        public SlideLabel AddSlideLabel(Transform label, Vector3 shownWorld, bool pulse = false, Vector3 scaleCenter = default, bool fade = false)
        {
            SlideLabel info = new SlideLabel
            {
                Tr = label,
                Hidden = label.localPosition,
                Shown = Overlay.InverseTransformPoint(shownWorld),
                Current = label.localPosition,
                Pulse = pulse,
                ScaleCenter = scaleCenter,
                Fade = fade,
                Text = label.GetComponent<TextMeshPro>(),
                Icon = label.GetComponentInChildren<SpriteRenderer>(true)
            };
            SlideLabels.Add(info);
            // Born at its resting alpha rather than waiting a frame for the lerp to find it.
            if (fade) ApplyFade(info, 0f);
            return info;
        }

        public void SetLabelsShown(bool on)
        {
            // Only sets goals; TickLabels moves and fades the labels over later frames.
            for (int i = 0; i < SlideLabels.Count; i++) SlideLabels[i].Target = on;
        }

        static void ApplyFade(SlideLabel label, float alpha)
        {
            if (label.Text != null)
            {
                Color c = label.Text.color;
                // Text alpha is scaled by LabelColor's 0.9; the colour channels are kept.
                label.Text.color = new Color(c.r, c.g, c.b, alpha * LabelColor.a);
            }
            if (label.Icon != null)
            {
                Color c = label.Icon.color;
                label.Icon.color = new Color(c.r, c.g, c.b, alpha);
            }
        }

        /// <summary>
        /// k is this tick's lerp fraction and pulse the extra scale for pulsing labels; the caller
        /// supplies both.
        /// </summary>
        public void TickLabels(float k, float pulse)
        {
            bool changed = false;
            for (int i = 0; i < SlideLabels.Count; i++)
            {
                SlideLabel label = SlideLabels[i];
                if (label.Tr == null) continue;
                Vector3 target = label.Target ? label.Shown : label.Hidden;
                float goal = label.Target ? 1f : 0f;
                bool moving = (label.Current - target).sqrMagnitude
                    > LabelSettle * LabelSettle
                    || Mathf.Abs(label.Progress - goal) > LabelSettle;
                if (moving)
                {
                    // Each tick closes fraction k of the remaining gap, then snaps once within
                    // LabelSettle so the motion ends exactly.
                    label.Current = Vector3.Lerp(label.Current, target, k);
                    label.Progress = Mathf.Lerp(label.Progress, goal, k);
                    if ((label.Current - target).sqrMagnitude <= LabelSettle * LabelSettle)
                        label.Current = target;
                    if (Mathf.Abs(label.Progress - goal) <= LabelSettle)
                        label.Progress = goal;
                    if (label.Fade) ApplyFade(label, label.Progress);
                    changed = true;
                }
                // ScaleCenter, in the label's own space, stays fixed: pulse 0.1 with ScaleCenter
                // (0, 0.2, 0) offsets the label by (0, -0.02, 0).
                float scale = label.Pulse ? 1f + pulse : 1f;
                // Scale about the resting centre rather than the hidden anchor.
                Vector3 position = label.Current + label.ScaleCenter * (1f - scale);
                Vector3 localScale = Vector3.one * scale;
                // Writes only on real change, so settled labels neither dirty transforms nor
                // extend the hold.
                if (label.Tr.localPosition != position) { label.Tr.localPosition = position; changed = true; }
                if (label.Tr.localScale != localScale) { label.Tr.localScale = localScale; changed = true; }
            }
            if (changed) Invalidate();
        }

        // Runs every Update: hover tilt and scale, shadow follow and outline colour lerps.
        public void Tick(float k, bool isHovered, bool simulated, Quaternion innerRotation, bool animationOwned)
        {
            // Nothing to animate before Allocate or after Cleanup.
            if (AnimPivot == null) return;
            bool changed = false;

            // An external animation owns tilt and host scale, but the cached tilt is still
            // combined with innerRotation below.
            if (!animationOwned)
            {
                float tiltX = 0f, tiltY = 0f;
                if (isHovered)
                {
                    Vector2 cursor = NormalizedCursor();
                    // Cursor at the right edge (1, 0) gives a Y tilt of -8°; at the top (0, 1) an
                    // X tilt of +8°.
                    tiltX = cursor.y * HoverTiltDeg;
                    tiltY = -cursor.x * HoverTiltDeg;
                }
                Quaternion tiltGoal = Quaternion.Euler(tiltX, tiltY, 0f);
                if (Quaternion.Angle(tiltRotation, tiltGoal) > TiltSettleDeg)
                {
                    tiltRotation = Quaternion.Slerp(tiltRotation, tiltGoal, k);
                    if (Quaternion.Angle(tiltRotation, tiltGoal) <= TiltSettleDeg) tiltRotation = tiltGoal;
                }
                Vector3 scaleGoal = Vector3.one * (isHovered ? HoverScale : 1f);
                Vector3 scale = host.transform.localScale;
                if ((scale - scaleGoal).sqrMagnitude > ScaleSettle * ScaleSettle)
                {
                    scale = Vector3.Lerp(scale, scaleGoal, k);
                    if ((scale - scaleGoal).sqrMagnitude <= ScaleSettle * ScaleSettle) scale = scaleGoal;
                    host.transform.localScale = scale;
                }
            }

            // Tilt is applied outside innerRotation, so the caller's rotation happens in the
            // tilted frame.
            Quaternion finalRotation = tiltRotation * innerRotation;
            if (Quaternion.Angle(AnimPivot.localRotation, finalRotation) > 0.001f)
            {
                AnimPivot.localRotation = finalRotation;
                changed = true;
            }

            // Same placement as SyncShadow, assigned only when different so the UI is not dirtied
            // every frame.
            if (shadowRt != null)
            {
                Vector3 scale = host.transform.localScale;
                Vector2 position = rectTr.anchoredPosition + ShadowOffset * scale.x;
                if (shadowRt.localScale != scale) shadowRt.localScale = scale;
                if (shadowRt.anchoredPosition != position) shadowRt.anchoredPosition = position;
            }

            // Idle/hover outline colours glide here; the settle snap lands them exactly.
            if (HasOutline)
            {
                Color goal = isHovered ? OutlineHoverColor : OutlineIdleColor;
                if (ColorDiffers(outlineColor, goal))
                {
                    outlineColor = Color.Lerp(outlineColor, goal, k);
                    if (!ColorDiffers(outlineColor, goal)) outlineColor = goal;
                    PushOutlineColor();
                    changed = true;
                }
            }

            ChangedThisFrame = changed;

            // Hovered or externally animated rigs render this frame regardless of budget.
            if (isHovered || animationOwned) mustRenderFrame = Time.frameCount;
            // Hover alone extends the hold even on a tick where nothing changed.
            if (changed || isHovered) Invalidate();
            // Runs after the deadline is updated, so suspension, generation and hold all see it.
            ApplyRenderState();
        }

        // ---- presentation config ------------------------------------------------------

        static bool ColorDiffers(Color a, Color b)
        {
            // A step of 1/512 is under one 8-bit colour step, so the snap lands before any visible
            // difference.
            return Mathf.Abs(a.r - b.r) > ColorSettle
                || Mathf.Abs(a.g - b.g) > ColorSettle
                || Mathf.Abs(a.b - b.b) > ColorSettle
                || Mathf.Abs(a.a - b.a) > ColorSettle;
        }

        public void SetOutlineKeep(float keep)
        {
            outlineKeep = Mathf.Clamp01(keep);
            PushOutlineColor();
            Invalidate();
        }

        void PushOutlineColor()
        {
            // keep 0.5 turns white (1, 1, 1, 1) into (0.5, 0.5, 0.5, 1).
            Color outer = new Color(outlineColor.r * outlineKeep, outlineColor.g * outlineKeep, outlineColor.b * outlineKeep, outlineColor.a);
            if (stageTile != null)
            {
                // Stage tiles take only the stroke colour; per-rig outlines get stroke and flame
                // together.
                stageTile.StrokeColor = outer;
                return;
            }
            if (OutlinePost == null) return;
            OutlinePost.StrokeColor = outer;
            OutlinePost.FlameColor = outer;
        }

        /// <summary>
        /// Staged rigs always report both, since the stage tile carries outline and tint.
        /// </summary>
        public bool HasOutline { get { return stageTile != null || OutlinePost != null; } }
        public bool HasTint { get { return stageTile != null || TintPost != null; } }
        // Stage-aware mirrors of the per-rig post fields, so callers need not branch on Staged.
        public float OutlineRadiusPx
        {
            get
            {
                if (stageTile != null) return stageTile.RadiusPx;
                return OutlinePost != null ? OutlinePost.RadiusPx : 0f;
            }
            set
            {
                // With neither a tile nor an outline post, the setter does nothing.
                if (stageTile != null) stageTile.RadiusPx = value;
                else if (OutlinePost != null) OutlinePost.RadiusPx = value;
            }
        }
        public bool OutlineStroke
        {
            get
            {
                if (stageTile != null) return stageTile.Stroke;
                return OutlinePost != null && OutlinePost.Stroke;
            }
            set
            {
                if (stageTile != null) stageTile.Stroke = value;
                else if (OutlinePost != null) OutlinePost.Stroke = value;
            }
        }
        /// <summary>
        /// Forwards to the tile or tint post and is a no-op with neither; it does not extend the
        /// render hold itself.
        /// </summary>
        public void SetTint(float amount, Color color)
        {
            if (stageTile != null)
            {
                stageTile.TintAmount = amount;
                stageTile.TintColor = color;
                return;
            }
            if (TintPost != null)
            {
                TintPost.Amount = amount;
                TintPost.Tint = color;
            }
        }

        // Cursor position within the host rect, -1..1 on each axis.
        public Vector2 NormalizedCursor()
        {
            Vector2 local;
            // Zero when there is no rect or the screen point cannot be mapped into it.
            if (rectTr == null || !ScreenToLocal(rectTr, CursorCanvas(), (Vector2)Input.mousePosition, out local)) return Vector2.zero;
            Rect r = rectTr.rect;
            if (r.width <= 0f || r.height <= 0f) return Vector2.zero;
            // Offset from the centre over half the size, clamped: local x 150 in a 600-wide rect
            // centred at 0 gives 0.5, and a cursor beyond the edge gives ±1.
            return new Vector2(
                Mathf.Clamp((local.x - r.center.x) / (r.width * 0.5f), -1f, 1f),
                Mathf.Clamp((local.y - r.center.y) / (r.height * 0.5f), -1f, 1f));
        }

        Canvas cursorCanvas;
        Transform cursorCanvasParent;

        // Re-resolved whenever the host's parent changes.
        Canvas CursorCanvas()
        {
            Transform parent = host.transform.parent;
            if (cursorCanvas == null || parent != cursorCanvasParent)
            {
                // Searches the host and its ancestors; also re-run when the cached canvas was
                // destroyed.
                cursorCanvas = host.GetComponentInParent<Canvas>();
                cursorCanvasParent = parent;
            }
            return cursorCanvas;
        }

        // ---- hover state -------------------------------------------------------------

        public static void PlayHoverSound()
        {
            // Exceptions are swallowed so hover never breaks; only the first is logged.
            try
            {
                if (hoverSoundRef == null)
                {
                    // The fallback is stored before the lookup, so a failed or throwing lookup is
                    // not retried.
                    hoverSoundRef = HoverSoundRefFallback;
                    Button button = MenuButtons.GetCampaignButton();
                    UISounds story = button != null ? button.GetComponent<UISounds>() : null;
                    if (story != null && !string.IsNullOrEmpty(story.EnterRef)) hoverSoundRef = story.EnterRef;
                }
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                if (player != null)
                    player.PlaySoundEffect(hoverSoundRef, 1f, Vector3.zero, SoundEffectVariations.MaterialType.Default, null, 1f);
            }
            catch (Exception e)
            {
                if (hoverSoundWarned) return;
                hoverSoundWarned = true;
                Log.Warn("Hover sound failed (" + e.Message + "); hover stays silent.");
            }
        }

        // ---- teardown -----------------------------------------------------------------

        public void Cleanup()
        {
            // Leaves the slot and scheduling first, so ScheduleFrame no longer touches this
            // camera.
            FreeSlot();
            Unschedule();
            if (shadowRt != null)
            {
                UnityEngine.Object.Destroy(shadowRt.gameObject);
                shadowRt = null;
            }
            if (hitArea != null)
            {
                UnityEngine.Object.Destroy(hitArea.gameObject);
                hitArea = null;
            }
            if (stageTile != null)
            {
                // Hides the rig's meshes from the stage before the tile is released.
                if (Root != null) Root.gameObject.SetActive(false);
                RawImage stageImage = host != null ? host.GetComponent<RawImage>() : null;
                // Clears the host image only if it still shows the atlas.
                if (stageImage != null && stageImage.texture == stageTile.Atlas) stageImage.texture = null;
                stageTile.Release();
                stageTile = null;
            }
            // Unreference the RT from the camera before the image/camera go away.
            if (Camera != null) Camera.targetTexture = null;
            if (Rt != null)
            {
                RawImage image = host != null ? host.GetComponent<RawImage>() : null;
                if (image != null && image.texture == Rt) image.texture = null;
                // The camera has already let go of it, and another rig may take it from the pool
                // straight away.
                ReleaseRt(Rt);
                Rt = null;
            }
            if (Root != null)
            {
                // Destroys the camera, meshes and labels under Root together.
                UnityEngine.Object.Destroy(Root.gameObject);
                Root = null;
            }
            foreach (UnityEngine.Object o in Owned)
            {
                if (o != null) UnityEngine.Object.Destroy(o);
            }
            Owned.Clear();
            SlideLabels.Clear();
            OutlinePost = null;
            TintPost = null;
            AnimPivot = null;
            Overlay = null;
            Camera = null;

            // Guarded by lightClaimed, so a repeated Cleanup decrements only once; the last rig
            // out destroys the light.
            if (lightClaimed)
            {
                lightClaimed = false;
                lightRefCount--;
                if (lightRefCount <= 0 && sharedLight != null)
                {
                    UnityEngine.Object.Destroy(sharedLight.gameObject);
                    sharedLight = null;
                }
            }
        }

        // RigUiHeight over the 1.4 padded span.
        public static float VisibleUiHeight {
            get {
                // A literal equal to 668 / 1.4; changing RigUiHeight does not update it.
                return 477.14285f;
            }
        }

        public static readonly Color OutlineIdleColor = new Color(0.03f, 0.03f, 0.05f, 1f);
        public static readonly Color OutlineHoverColor = Color.white;
        /// <summary>
        /// UI units right and down; multiplied by the host's X scale wherever the shadow is placed.
        /// </summary>
        public static readonly Vector2 ShadowOffset = new Vector2(12f, -16f);

        /// <summary>
        /// Per-label slide state; positions are local to the label's parent.
        /// </summary>
        public class SlideLabel
        {
            public Transform Tr;
            public Vector3 Hidden;
            public Vector3 Shown;
            /// <summary>
            /// True heads for Shown with Progress toward 1; false heads for Hidden and 0.
            /// </summary>
            public bool Target;
            /// <summary>
            /// Unpulsed position, before TickLabels adds the ScaleCenter correction.
            /// </summary>
            public Vector3 Current;
            public bool Pulse;
            // Pulse scales about this point.
            public Vector3 ScaleCenter;

            // 0..1, drives alpha when Fade is on; Text and Icon are captured at AddSlideLabel time
            // so the per-frame lerp isn't a GetComponent each tick.
            public float Progress;
            public bool Fade;
            public TextMeshPro Text;
            public SpriteRenderer Icon;
        }
    }
}
