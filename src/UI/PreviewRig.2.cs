/*
 * Renders a 3D collectible model off-screen and shows the result as a UI image. Allocate places a
 * rig root on a slot far from the scene, and the caller adds content under its pivot and overlay
 * on a dedicated layer. Frame then fits a camera to the model's bounds, points it at a pooled
 * render texture, gives that texture to the host's RawImage and sizes the UI rect from the same
 * aspect. Each frame the caller drives Tick and TickLabels, which ease tilt, hover scale, outline
 * colour and sliding labels and call Invalidate when something moved; the camera stays enabled
 * only inside the hold window that Invalidate opens. Static state spans all rigs: the slot
 * counter, the shared light and its reference count, the texture pool and an invalidation
 * generation. Cleanup returns the texture to the pool, destroys the rig's objects and owned
 * assets, and releases the light.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // Renders a 3D collectible into a RenderTexture on its own pooled rig slot; the finished texture
    // feeds a RawImage, so world geometry is never stamped into the 2D batch.
    public class PreviewRig
    {
        /// <summary>
        /// Distance between neighbouring slots along world X. Frame warns once a camera's far clip
        /// reaches 135 units, so a rig camera should never reach the next slot.
        /// </summary>
        public const float RigSpacing = 150f;
        /// <summary>
        /// Rig cameras cull to this layer alone, and the shared light lights only this layer.
        /// </summary>
        public const int RigLayer = 22;
        /// <summary>
        /// Slot positions repeat after this many allocations.
        /// </summary>
        public const int RigSlotCount = 256;
        public const float CameraFovDeg = 25f;
        /// <summary>
        /// Extra framing around the model's height. The camera distance is scaled by 1 +
        /// FramePadding, so with 0.4 the model fills about 1 / 1.4 ≈ 71% of the texture height.
        /// </summary>
        public const float FramePadding = 0.4f;
        /// <summary>
        /// Extra width on each side of the model, as a fraction of the model's width. The texture
        /// aspect is multiplied by 1 + 2 × 0.45 = 1.9.
        /// </summary>
        public const float SideExtraFrac = 0.45f;
        /// <summary>
        /// Default texture height in pixels. Frame raises any smaller request to 64.
        /// </summary>
        public const int RtHeight = 768;
        const bool OpaqueRtFallback = false;
        public const float SurfaceOffsetFrac = 0.01f;
        public const float TextMaxSizeFrac = 0.62f;
        /// <summary>
        /// Icon size and icon gaps, as fractions of the label height. AttachLabelIcon uses them,
        /// and centred labels use the tighter gap.
        /// </summary>
        public const float LabelIconHeightFrac = 0.85f;
        public const float LabelIconGapFrac = 0.25f;
        public const float CenterLabelIconGapFrac = 0.06f;
        /// <summary>
        /// Render queue and sorting order given to centred labels and their icons, so they draw
        /// after the rest of the rig content.
        /// </summary>
        public const int TopRenderQueue = 3500;
        public const int TopSortingOrder = 100;
        public const float OutlineWidth = 0.03f;
        public const float ShadowAlpha = 0.6f;
        /// <summary>
        /// Seconds the camera keeps rendering after an ordinary Invalidate, and after Frame builds
        /// the rig.
        /// </summary>
        public const float RenderHoldSec = 0.5f;
        public const float BuildHoldSec = 1f;
        /// <summary>
        /// Convergence thresholds. Once tilt, scale, label position, colour or label progress comes
        /// within these, the easing snaps to the target. Tick then stops reporting changes and the
        /// camera can switch off.
        /// </summary>
        const float TiltSettleDeg = 0.02f;
        const float ScaleSettle = 0.0005f;
        const float ColorSettle = 0.001953125f;
        const float LabelSettle = 0.0005f;
        /// <summary>
        /// Height of the host's UI rect. The rect's width follows the texture aspect.
        /// </summary>
        public const float CardUiHeight = 668f;
        /// <summary>
        /// Hover tilts the card up to 8 degrees per axis at the rect's edge and scales the host by
        /// 1.06.
        /// </summary>
        public const float HoverTiltDeg = 8f;
        public const float HoverScale = 1.06f;
        public const float AnimLerpSpeed = 10f;
        static readonly Color OpaqueRtColor = new Color(0.04f, 0.05f, 0.1f, 1f);

        // Lays a model flat: the rig's forward axis aims along world -Y and its back axis along world +Y.
        public static readonly Quaternion TablePose = Quaternion.LookRotation(Vector3.down, Vector3.back);

        // Rigs sit far from the world origin so their content never mixes with the scene.
        public static readonly Vector3 RigBasePosition = new Vector3(9000f, -9000f, 9000f);

        /// <summary>
        /// ApplyFade multiplies text alpha by this colour's 0.9 alpha.
        /// </summary>
        public static readonly Color LabelColor = new Color(1f, 1f, 1f, 0.9f);
        public static readonly Color OutlineIdleColor = new Color(0.03f, 0.03f, 0.05f, 1f);
        public static readonly Color OutlineHoverColor = Color.white;

        // Card-shaped drop shadow drawn on the parent's 2D canvas beneath the preview.
        public static readonly Vector2 ShadowOffset = new Vector2(12f, -16f);

        /// <summary>
        /// Rotation of the shared directional light, in degrees.
        /// </summary>
        static readonly Vector3 LightEuler = new Vector3(50f, -30f, 0f);

        /// <summary>
        /// The host supplies the RectTransform and RawImage that show the preview, and its
        /// localScale carries the hover scale.
        /// </summary>
        readonly MonoBehaviour host;
        readonly RectTransform rectTr;
        public Transform Root { get; private set; }
        /// <summary>
        /// Tilt and the caller's inner rotation are applied here, so content that should tilt sits
        /// under it.
        /// </summary>
        public Transform AnimPivot { get; private set; }
        public Camera Camera { get; private set; }
        public RenderTexture Rt { get; private set; }
        /// <summary>
        /// World position of the allocated slot, which is also Root's position.
        /// </summary>
        public Vector3 Position { get; private set; }
        /// <summary>
        /// The bounds passed to Frame. UiRect measures other bounds relative to their centre.
        /// </summary>
        public Bounds Framing { get; private set; }
        /// <summary>
        /// UI units per world unit at the framed scale; see Frame.
        /// </summary>
        public float UiPerWorld { get; private set; }
        /// <summary>
        /// The framed bounds as returned by UiRect, in UI units centred on the rect.
        /// </summary>
        public Rect FullRect { get; private set; }
        /// <summary>
        /// UI size of the model itself, without padding or side extra.
        /// </summary>
        public Vector2 VisibleSize { get; private set; }
        public CardOutlinePost OutlinePost { get; private set; }
        public RtTintPost TintPost { get; private set; }
        public RectTransform HitArea { get { return hitArea; } }
        public RectTransform ShadowRt { get { return shadowRt; } }
        public RectTransform RectTr { get { return rectTr; } }
        /// <summary>
        /// Texture height used by the latest Frame. The outline radius and flame height are derived
        /// from it.
        /// </summary>
        private int rtPixelHeight = RtHeight;
        public int RtPixelHeight { get { return rtPixelHeight; } }
        public Quaternion TiltRotation { get { return tiltRotation; } }
        public Color OutlineColor { get { return outlineColor; } }
        // World-axis-aligned holder under the animation pivot.
        public Transform Overlay { get; private set; }
        // Assets created for this rig; destroyed in Cleanup.
        public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        // Parts (title, stat icons, worth text) that slide between hidden positions and readable rest
        // positions as the card's hover state changes; see SlideLabel. Driven by TickLabels.
        public readonly List<SlideLabel> SlideLabels = new List<SlideLabel>();
        // Monotonic slot allocator, wrapped modulo RigSlotCount.
        static int nextSlot;
        UnityEngine.RectTransform shadowRt;
        UnityEngine.RectTransform hitArea;
        // One light is shared by every rig; lightRefCount keeps it alive while any rig holds it and
        // Cleanup destroys it with the last one.
        static UnityEngine.Light sharedLight;
        static int lightRefCount;
        bool lightClaimed;
        /// <summary>
        /// Cached by SolidSprite.
        /// </summary>
        Sprite solidSprite;
        /// <summary>
        /// Set by SetRendering(false). While it is set, the camera stays off regardless of the hold
        /// window.
        /// </summary>
        bool suspended;
        /// <summary>
        /// Eased outline colour before the keep multiplier. PushOutlineColor applies outlineKeep on
        /// the way out.
        /// </summary>
        Color outlineColor = OutlineIdleColor;
        float outlineKeep = 1f;
        /// <summary>
        /// Eased hover tilt. Tick composes it with the caller's inner rotation.
        /// </summary>
        Quaternion tiltRotation = Quaternion.identity;
        /// <summary>
        /// Unscaled time until which the camera keeps rendering. The value -1 means no hold has
        /// been opened yet.
        /// </summary>
        float renderUntil = -1f;

        /// <summary>
        /// rectTr is the host's RectTransform, used for sizing, shadow placement and cursor
        /// mapping. Frame also writes the texture into the host's RawImage.
        /// </summary>
        public PreviewRig(MonoBehaviour host)
        {
            this.host = host;
            rectTr = host.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Takes the next slot and builds Root, AnimPivot and FaceOverlay at that slot's world
        /// position. The slot is a static counter modulo 256, so the fourth allocation sits at 9000
        /// + 3 × 150 = 9450 on X, and the 257th reuses slot 0's position. Content added before
        /// Frame is moved onto RigLayer by Frame.
        /// </summary>
        public Vector3 Allocate(string namePrefix)
        {
            var slot = nextSlot++ % RigSlotCount;
            Position = RigBasePosition + Vector3.right * (slot * RigSpacing);
            Root = new GameObject(namePrefix + slot).transform;
            Root.position = Position;
            AnimPivot = new GameObject("AnimPivot").transform;
            AnimPivot.SetParent(Root, false);
            Overlay = new GameObject("FaceOverlay").transform;
            // Overlay is parented keeping its world pose, then reset to the slot position with
            // identity rotation. Its axes match world axes while AnimPivot is unrotated, and it
            // still follows AnimPivot's later tilt.
            Overlay.SetParent(AnimPivot, true);
            Overlay.position = Position;
            Overlay.rotation = UnityEngine.Quaternion.identity;
            return Position;
        }

        const float LightIntensity = 1.1f;

        public static UnityEngine.Light SharedLight { get { return sharedLight; } }

        // Frames `bounds` with a camera that renders into a pooled texture shown by the host's RawImage.
        // withTint attaches RtTintPost to the camera.
        public void Frame(Bounds bounds, int rtHeight, bool withTint)
        {
            // Heights below 64 pixels are raised to 64.
            rtPixelHeight = Mathf.Max(64, rtHeight);
            Framing = bounds;
            // A flat or empty height falls back to an aspect of 0.7. Example: bounds of 1 × 1.4
            // give modelAspect ≈ 0.714 and rtAspect ≈ 0.714 × 1.9 ≈ 1.357.
            var modelAspect = bounds.size.y > 0f ? bounds.size.x / bounds.size.y : 0.7f;
            var sideExtraScale = 1f + 2f * SideExtraFrac;
            var rtAspect = modelAspect * sideExtraScale;
            var tanHalfFov = Mathf.Tan(CameraFovDeg * 0.5f * Mathf.Deg2Rad);
            // This is the distance at which the padded height fills the vertical field of view:
            // half height / tan(12.5°) × 1.4. For extents.y of 0.7 that is 0.7 / 0.2217 × 1.4 ≈
            // 4.42.
            var dist = bounds.extents.y / tanHalfFov * (1f + FramePadding);

            var camGo = new GameObject("CardCamera", typeof(Camera));
            camGo.transform.SetParent(Root, false);
            // The camera keeps Root's unrotated orientation and looks along +Z. It therefore sits
            // on the -Z side, dist away from the bounds' near face.
            camGo.transform.position = bounds.center - Vector3.forward * (bounds.extents.z + dist);
            Camera = camGo.GetComponent<Camera>();
            camGo.AddComponent<CardRigLighting>();
            if (withTint)
            {
                TintPost = RtTintPost.Attach(Camera);
            }
            OutlinePost = CardOutlinePost.Attach(Camera);
            if (OutlinePost != null)
            {
                OutlinePost.Color = outlineColor;
                // The outline radius is 3% of the model's pixel height, halved. At 768 pixels that
                // is 0.03 × 548.6 × 0.5 ≈ 8.2 px.
                OutlinePost.RadiusPx = OutlineWidth * (rtPixelHeight / (1f + FramePadding)) * 0.5f;
                // The flame height is half of the padding's pixel height, less 4. At 768 pixels
                // that is 768 × 0.4 / 1.4 × 0.5 − 4 ≈ 105.7 px.
                OutlinePost.FlameHeightPx = rtPixelHeight * FramePadding / (1f + FramePadding) * 0.5f - 4f;
                OutlinePost.FlameColor = outlineColor;
                OutlinePost.Apply();
            }
            Camera.fieldOfView = CameraFovDeg;
            // Placing the near plane at a tenth of the distance keeps the front of the model
            // inside the view.
            Camera.nearClipPlane = dist * 0.1f;
            // For dist 4.42 and depth 0.1, the far clip is (4.42 + 0.2) × 1.5 ≈ 6.93. The warning
            // threshold of 135 is 90% of RigSpacing.
            var farClip = (dist + bounds.size.z * 2f) * 1.5f;
            Camera.farClipPlane = farClip;
            if (farClip >= 135f)
            {
                Log.Warn($"Rig far clip {farClip} approaches RigSpacing {RigSpacing}; neighbor rigs may bleed into renders. Raise RigSpacing.");
            }
            Camera.cullingMask = 1 << RigLayer;
            // Clearing to transparent black leaves everything around the model transparent, so the
            // RawImage and the shadow show only the model's silhouette.
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = new Color(0, 0, 0, 0);
            Camera.allowHDR = false;
            Camera.useOcclusionCulling = false;

            // The width follows the aspect, with a floor of 8 pixels: 768 × 1.357 gives about 1042
            // by 768. Textures come from the pool, keyed by exact size.
            Rt = AcquireRt(Mathf.Max(8, Mathf.RoundToInt(rtPixelHeight * rtAspect)), rtPixelHeight);
            Camera.targetTexture = Rt;

            // Matching the current generation first keeps an earlier InvalidateAll from counting
            // for this new rig. The one-second build hold then covers the first renders.
            seenGeneration = invalidateGeneration;
            Invalidate(BuildHoldSec);
            ClaimLight();
            // Moves everything already under Root, including the new camera, onto RigLayer.
            // Objects added later through AddSprite and AddText set the layer themselves.
            SetLayerRecursively(Root.gameObject, RigLayer);

            var raw = host.GetComponent<RawImage>();
            raw.texture = Rt;
            raw.color = Color.white;
            // The hit area takes the raycasts, never the RawImage.
            raw.raycastTarget = false;
            // The rect size matches the texture aspect: 668 × 1.357 gives about 906 by 668 UI
            // units, so texture pixels map without stretching.
            rectTr.sizeDelta = new Vector2(CardUiHeight * rtAspect, CardUiHeight);
            var visibleHeight = VisibleUiHeight;
            // VisibleSize leaves out the padding and the side extra. For the example it comes to
            // about 340.8 by 477.1.
            VisibleSize = new Vector2(visibleHeight * modelAspect, visibleHeight);
            // UI units per world unit: 668 / (1.4 × 1.4) ≈ 340.8, so the 1 × 1.4 model maps to the
            // same 340.8 × 477.1. A zero height gives 1.
            UiPerWorld = bounds.size.y > 0f ? CardUiHeight / (bounds.size.y * (1f + FramePadding)) : 1f;
            FullRect = UiRect(bounds);
        }

        // A world bounds rect in UI units, relative to the framed bounds' center.
        public Rect UiRect(Bounds b)
        {
            // Example: with UiPerWorld at 340.8, bounds whose min sits 0.5 left of and 0.7 below
            // the framed centre start at (−170.4, −238.6).
            var min = (Vector2)(b.min - Framing.center) * UiPerWorld;
            var size = (Vector2)b.size * UiPerWorld;
            return new Rect(min, size);
        }

        /// <summary>
        /// Builds an invisible raycast target of the given size, centred on the host. A rect from
        /// UiRect lines up with the model, because the camera is centred on the framed bounds. The
        /// alpha-zero Image still receives raycasts because raycastTarget is on.
        /// </summary>
        public void BuildHitArea(Rect rect)
        {
            var go = new GameObject("HitArea", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(host.transform, false);
            hitArea = go.GetComponent<RectTransform>();
            hitArea.pivot = hitArea.anchorMin = hitArea.anchorMax = new Vector2(0.5f, 0.5f);
            hitArea.anchoredPosition = rect.center;
            hitArea.sizeDelta = rect.size;
            var img = go.GetComponent<Image>();
            img.color = new Color(0, 0, 0, 0);
            img.raycastTarget = true;
        }

        /// <summary>
        /// Adds a copy of the rig's texture on shadowParent, tinted black at alpha 0.6 so only the
        /// silhouette shows. It reads Rt and the rect size that Frame sets, so it belongs after
        /// Frame. A null parent builds nothing.
        /// </summary>
        public void BuildShadow(RectTransform shadowParent)
        {
            if (shadowParent == null)
            {
                return;
            }
            var go = new GameObject("CardShadow", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(shadowParent, false);
            shadowRt = go.GetComponent<RectTransform>();
            shadowRt.pivot = shadowRt.anchorMin = shadowRt.anchorMax = new Vector2(0.5f, 0.5f);
            shadowRt.sizeDelta = rectTr.sizeDelta;
            var raw = go.GetComponent<RawImage>();
            raw.texture = Rt;
            raw.color = new Color(0, 0, 0, ShadowAlpha);
            raw.raycastTarget = false;
            SyncShadow();
        }

        /// <summary>
        /// Places the shadow at the host's anchored position plus ShadowOffset scaled by the host's
        /// X scale. At hover scale 1.06 the offset becomes (12.72, −16.96).
        /// </summary>
        public void SyncShadow()
        {
            if (shadowRt == null || rectTr == null)
            {
                return;
            }
            shadowRt.localScale = host.transform.localScale;
            shadowRt.anchoredPosition = rectTr.anchoredPosition + ShadowOffset * host.transform.localScale.x;
        }

        /// <summary>
        /// SetRendering(false) turns the camera off at once and keeps it off through later
        /// Invalidate calls. SetRendering(true) opens a hold window and enables the camera.
        /// </summary>
        public void SetRendering(bool on)
        {
            suspended = !on;
            if (on)
            {
                Invalidate();
            }
            ApplyRenderState();
        }

        public bool IsRendering
        {
            get { return Camera != null && Camera.enabled; }
        }

        // Set by Tick: true when its frame changed the card, and so its render texture.
        public bool ChangedThisFrame { get; private set; }

        /// <summary>
        /// Extends the hold window but never shortens it. With renderUntil one second ahead from
        /// Frame, Invalidate(0.5) leaves it alone. The camera is enabled directly so the change
        /// renders this frame, unless the rig is suspended.
        /// </summary>
        public void Invalidate(float holdSec = RenderHoldSec)
        {
            // Keep rendering for holdSec so a content change can settle even when the card isn't animating.
            var until = Time.unscaledTime + holdSec;
            if (until > renderUntil)
            {
                renderUntil = until;
            }
            if (Camera != null && !suspended && !Camera.enabled)
            {
                Camera.enabled = true;
            }
        }

        // Bumps a shared generation; every rig notices it in ApplyRenderState and renders again.
        public static void InvalidateAll()
        {
            ++invalidateGeneration;
        }

        /// <summary>
        /// The camera runs only while the rig is not suspended and the hold window is open. A
        /// changed generation first reopens the window. Tick and SetRendering call this, so a rig
        /// whose Tick stops keeps its last camera state.
        /// </summary>
        void ApplyRenderState()
        {
            if (Camera == null)
            {
                return;
            }
            if (seenGeneration != invalidateGeneration)
            {
                seenGeneration = invalidateGeneration;
                Invalidate();
            }
            var on = !suspended && Time.unscaledTime <= renderUntil;
            if (Camera.enabled != on)
            {
                Camera.enabled = on;
            }
        }

        // Hides the preview image together with its drop shadow.
        public void HideWithShadow()
        {
            // Only the image component is disabled. The hit area, a separate child of the host, is
            // not touched here.
            var raw = host.GetComponent<RawImage>();
            if (raw != null)
            {
                raw.enabled = false;
            }
            if (shadowRt != null)
            {
                shadowRt.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unions the world bounds of every renderer under root, inactive ones included; a root
        /// with no renderers throws. The result is in world axes, which Frame relies on for its X/Y
        /// aspect.
        /// </summary>
        public static Bounds ComputeBounds(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                throw new Exception(root.name + " has no renderers");
            }
            var b = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                b.Encapsulate(renderers[i].bounds);
            }
            return b;
        }

        // Render textures are pooled by exact size, up to RtPoolMax of them.
        public const int RtPoolMax = 48;
        /// <summary>
        /// Count across all size stacks, compared against RtPoolMax.
        /// </summary>
        static int rtPooled;
        public static int PooledRtCount { get { return rtPooled; } }
        /// <summary>
        /// Stacks of idle textures, one stack per width/height pair from RtKey.
        /// </summary>
        static readonly Dictionary<long, Stack<RenderTexture>> rtPool = new Dictionary<long, Stack<RenderTexture>>();

        /// <summary>
        /// Pops matching textures until one still has its GPU resource, destroying any that lost
        /// it, and each pop lowers the count. If none is usable, it creates a new texture with a
        /// 24-bit depth buffer and 4× MSAA.
        /// </summary>
        static RenderTexture AcquireRt(int width, int height)
        {
            Stack<RenderTexture> stack;
            if (rtPool.TryGetValue(RtKey(width, height), out stack))
            {
                while (stack.Count > 0)
                {
                    var reused = stack.Pop();
                    --rtPooled;
                    if (reused != null && reused.IsCreated())
                    {
                        return reused;
                    }
                    if (reused != null)
                    {
                        UnityEngine.Object.Destroy(reused);
                    }
                }
            }
            var rt = new RenderTexture(width, height, 24);
            rt.antiAliasing = 4;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Pools a texture under its size while fewer than 48 are pooled. A full pool, or a texture
        /// without its GPU resource, releases and destroys the texture instead. Cleanup detaches
        /// the texture from the camera before calling this.
        /// </summary>
        static void ReleaseRt(RenderTexture rt)
        {
            if (rt == null)
            {
                return;
            }
            if (rtPooled >= RtPoolMax || !rt.IsCreated())
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                return;
            }
            Stack<RenderTexture> stack;
            var key = RtKey(rt.width, rt.height);
            if (!rtPool.TryGetValue(key, out stack))
            {
                rtPool[key] = stack = new Stack<RenderTexture>();
            }
            stack.Push(rt);
            ++rtPooled;
        }

        /// <summary>
        /// Packs the width into the high 32 bits and the height into the low 32: 1042 × 768 gives
        /// (1042 &lt;&lt; 32) | 768. The uint cast stops the height's sign bit from extending over
        /// the width bits.
        /// </summary>
        static long RtKey(int width, int height)
        {
            return ((long)width << 32) | (uint)height;
        }

        // Releases every pooled texture.
        public static void TrimRtPool()
        {
            // Only idle pooled textures are released and destroyed; textures held by live rigs are
            // untouched. The count then restarts at 0.
            foreach (var stack in rtPool.Values)
            {
                while (stack.Count > 0)
                {
                    var rt = stack.Pop();
                    if (rt == null)
                    {
                        continue;
                    }
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
            }
            rtPool.Clear();
            rtPooled = 0;
        }

        /// <summary>
        /// Creates the light on first claim and resets the count, so if the light object was
        /// destroyed while references remained, counting restarts from zero. Each claim adds one
        /// reference, and lightClaimed lets Cleanup give back one. The light is directional, lights
        /// only RigLayer and casts no shadows.
        /// </summary>
        void ClaimLight()
        {
            if (sharedLight == null)
            {
                lightRefCount = 0;
                var lightGo = new GameObject("CardRigLight", typeof(Light));
                lightGo.transform.position = RigBasePosition;
                lightGo.transform.rotation = Quaternion.Euler(LightEuler);
                sharedLight = lightGo.GetComponent<Light>();
                sharedLight.type = LightType.Directional;
                sharedLight.intensity = LightIntensity;
                sharedLight.cullingMask = 1 << RigLayer;
                sharedLight.shadows = LightShadows.None;
                lightGo.layer = RigLayer;
            }
            ++lightRefCount;
            lightClaimed = true;
        }

        /// <summary>
        /// Returns the first transform named childName in GetComponentsInChildren order, including
        /// root itself and inactive children, or null if none matches.
        /// </summary>
        public static Transform FindChild(Transform root, string childName)
        {
            var all = root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i].name == childName)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Recurses through every descendant, whether active or not.
        /// </summary>
        public static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Creates a sprite object on RigLayer at worldPos under parent. With a loader, the sprite
        /// arrives through the callback, possibly later. The callback gives up if the host, the
        /// renderer or the sprite is gone (by Unity's destroyed-object null check). Otherwise it
        /// assigns the sprite, fits it to targetW × targetH and calls Invalidate so the late sprite
        /// gets rendered. Without a loader, the caller assigns the sprite.
        /// </summary>
        public SpriteRenderer AddSprite(Transform parent, string spriteName, Vector3 worldPos, float targetW, float targetH, Color color, Action<Action<UnityEngine.Sprite>> loader)
        {
            var go = new GameObject(spriteName, typeof(SpriteRenderer));
            go.transform.SetParent(parent, false);
            go.layer = RigLayer;
            go.transform.position = worldPos;
            var sr = go.GetComponent<SpriteRenderer>();
            sr.color = color;
            if (loader != null)
            {
                var self = host;
                loader(sprite =>
                {
                    if (self == null || sr == null || sprite == null)
                    {
                        return;
                    }
                    sr.sprite = sprite;
                    FitSprite(sr, targetW, targetH);
                    Invalidate();
                });
            }
            return sr;
        }

        public static void FitSprite(SpriteRenderer sr, float targetW, float targetH)
        {
            if (sr == null || sr.sprite == null)
            {
                return;
            }
            // Example: a 2 × 1 sprite fitted into a 1 × 1 box is scaled by min(0.5, 1) = 0.5,
            // ending at 1 × 0.5. Sprites with a zero-size side are left unscaled.
            var size = sr.sprite.bounds.size;
            if (size.x <= 0f || size.y <= 0f)
            {
                return;
            }
            // Uniform scale, so the sprite keeps its aspect.
            var scale = Mathf.Min(targetW / size.x, targetH / size.y);
            sr.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Lazily creates one 1×1 white sprite per rig at one pixel per unit, so its scale equals
        /// its world size. Both the texture and the sprite go into Owned and are destroyed in
        /// Cleanup.
        /// </summary>
        public Sprite SolidSprite()
        {
            if (solidSprite != null)
            {
                return solidSprite;
            }
            var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            Owned.Add(tex);
            solidSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
            Owned.Add(solidSprite);
            return solidSprite;
        }

        /// <summary>
        /// Creates a world-space TextMeshPro on RigLayer at worldPos, with a rect of worldW ×
        /// worldH. Auto sizing shrinks the text from fontSizeMax down to 0.05. A positive
        /// maxFontSize sets the cap directly; otherwise the cap is derived from worldH. Any
        /// material built here goes into Owned.
        /// </summary>
        public TextMeshPro AddText(Transform parent, string textName, string content, Color color, Vector3 worldPos, float worldW, float worldH, TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool wrap = false, float maxFontSize = -1f)
        {
            var go = new GameObject(textName, typeof(TextMeshPro));
            go.transform.SetParent(parent, false);
            go.layer = RigLayer;
            go.transform.position = worldPos;
            var tmp = go.GetComponent<TextMeshPro>();
            var font = UiFactory.GetMenuFont();
            if (font != null)
            {
                tmp.font = font;
            }
            // Without a distance-field material, build one from the stock SDF shader and the font atlas.
            if (tmp.fontSharedMaterial == null || !tmp.fontSharedMaterial.shader.name.Contains("Distance Field"))
            {
                var sdf = Shader.Find("TextMeshPro/Distance Field");
                if (sdf != null && tmp.font != null)
                {
                    var mat = new Material(sdf);
                    mat.SetTexture("_MainTex", tmp.font.atlasTexture);
                    Owned.Add(mat);
                    tmp.fontSharedMaterial = mat;
                }
            }
            tmp.text = content;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.enableWordWrapping = wrap;
            // Auto size shrinks the text to fit the rect, up to the cap.
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.05f;
            tmp.fontSizeMax = maxFontSize > 0f ? maxFontSize : worldH * AnimLerpSpeed * TextMaxSizeFrac;
            tmp.rectTransform.sizeDelta = new Vector2(worldW, worldH);
            return tmp;
        }

        /// <summary>
        /// Attaches an icon before (leading) or after the text and shifts the text by half of icon
        /// plus gap, so the pair stays centred on the old spot. Example: labelHeight 0.2 gives an
        /// icon of 0.17, a gap of 0.05 and a shift of 0.11, and a trailing icon moves the text 0.11
        /// left. shownWorld moves by the same amount, so a slide target registered afterwards still
        /// matches.
        /// </summary>
        public SpriteRenderer AttachLabelIcon(TextMeshPro tmp, Sprite sprite, Color color, bool leading, float labelHeight, ref Vector3 shownWorld, float gapFrac = LabelIconGapFrac)
        {
            // The mesh is rebuilt first so that textBounds reflects the current text and font
            // size.
            tmp.ForceMeshUpdate(false, false);
            var textBounds = tmp.textBounds;
            var iconSize = labelHeight * LabelIconHeightFrac;
            var gap = labelHeight * gapFrac;
            var halfGroup = (gap + iconSize) * 0.5f;
            var shift = leading ? halfGroup : -halfGroup;
            tmp.transform.position += Vector3.right * shift;
            shownWorld.x += shift;
            // textBounds is local to the text, so iconX is a local offset added to the text's
            // world position. The icon becomes a child of the text and moves with it.
            var iconX = leading ? textBounds.min.x - gap - iconSize * 0.5f : textBounds.max.x + gap + iconSize * 0.5f;
            var icon = AddSprite(tmp.transform, "LabelIcon", tmp.transform.position + new Vector3(iconX, textBounds.center.y, 0f), iconSize, iconSize, color, null);
            icon.sprite = sprite;
            FitSprite(icon, iconSize, iconSize);
            return icon;
        }

        /// <summary>
        /// Builds a centred label, optionally with a trailing icon at the tighter centre gap, and
        /// raises both to TopRenderQueue and TopSortingOrder. fontMaterial gives the text its own
        /// material instance, which goes into Owned for Cleanup.
        /// </summary>
        public TextMeshPro AddCenteredLabel(Transform parent, string labelName, string content, Sprite icon, Color color, Vector3 center, float width, float height, float maxFontSize, out SpriteRenderer iconRenderer)
        {
            var tmp = AddText(parent, labelName, content, color, center, width, height, TextAlignmentOptions.Center, wrap: false, maxFontSize: maxFontSize);
            var textMat = tmp.fontMaterial;
            if (textMat != null)
            {
                textMat.renderQueue = TopRenderQueue;
                Owned.Add(textMat);
            }
            RaiseToTop(tmp.renderer);
            iconRenderer = null;
            if (icon != null)
            {
                var shownWorld = center;
                iconRenderer = AttachLabelIcon(tmp, icon, color, leading: false, height, ref shownWorld, CenterLabelIconGapFrac);
                // `material` mints a per-instance copy
                var iconMat = iconRenderer.material;
                if (iconMat != null)
                {
                    iconMat.renderQueue = TopRenderQueue;
                    Owned.Add(iconMat);
                }
                RaiseToTop(iconRenderer);
            }
            return tmp;
        }

        static void RaiseToTop(Renderer renderer)
        {
            if (renderer != null)
            {
                renderer.sortingOrder = TopSortingOrder;
            }
        }

        // Geometry readout of a label and its icon.
        public static Dictionary<string, object> DescribeLabelGeometry(TextMeshPro tmp, SpriteRenderer icon)
        {
            // Reports text extents, rect width and font size after a mesh update. With an icon it
            // adds the icon's local X, a half width from sprite extents times scale, and the gap
            // between the text's right edge and the icon's left edge. All values are in the text's
            // local space, which fits because the icon is a child of the text.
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
                // Example: an icon at x 0.5 with half width 0.085, next to a text whose right edge
                // is at 0.3, gives a gap of 0.115.
                data["gap"] = icon.transform.localPosition.x - half - b.max.x;
            }
            return data;
        }

        // Registers a part that slides from a hidden rest position to a readable one as hover state
        // changes (TickLabels). shownWorld is in rig world coords and is converted to overlay-local here.
        public SlideLabel AddSlideLabel(Transform label, Vector3 shownWorld, bool pulse = false, Vector3 scaleCenter = default(Vector3), bool fade = false)
        {
            // Hidden is the label's local position relative to its parent, while Shown is in
            // Overlay's space, so the two agree when the label is a child of Overlay. Target
            // starts false, so labels begin hidden, and faded labels get alpha 0 straight away.
            var slide = new SlideLabel
            {
                Tr = label,
                Hidden = label.localPosition,
                Shown = Overlay.InverseTransformPoint(shownWorld),
                Current = label.localPosition,
                Pulse = pulse,
                ScaleCenter = scaleCenter,
                Fade = fade,
                Text = label.GetComponent<TextMeshPro>(),
                Icon = label.GetComponentInChildren<SpriteRenderer>(true),
            };
            SlideLabels.Add(slide);
            if (fade)
            {
                ApplyFade(slide, 0f);
            }
            return slide;
        }

        // Sets the show target for every registered part at once; each eases there on its own.
        public void SetLabelsShown(bool on)
        {
            for (var i = 0; i < SlideLabels.Count; i++)
            {
                SlideLabels[i].Target = on;
            }
        }

        // Writes the fade progress into the text and icon alphas.
        static void ApplyFade(SlideLabel label, float alpha)
        {
            // Text alpha is scaled by LabelColor's 0.9: progress 0.5 gives a text alpha of 0.45
            // and an icon alpha of 0.5.
            if (label.Text != null)
            {
                var c = label.Text.color;
                label.Text.color = new Color(c.r, c.g, c.b, alpha * LabelColor.a);
            }
            if (label.Icon != null)
            {
                var c = label.Icon.color;
                label.Icon.color = new Color(c.r, c.g, c.b, alpha);
            }
        }

        // Eases every registered label toward its current target and applies the pulse around each
        // label's own scale center.
        public void TickLabels(float k, float pulse)
        {
            // k is this frame's lerp fraction. Each label eases its position and fade progress
            // separately and snaps once within the settle thresholds; settled labels skip the
            // easing. The pulse transform is written on every call whatever the slide state.
            var changed = false;
            for (var i = 0; i < SlideLabels.Count; i++)
            {
                var label = SlideLabels[i];
                if (label.Tr == null)
                {
                    continue;
                }
                var target = label.Target ? label.Shown : label.Hidden;
                var targetProgress = label.Target ? 1f : 0f;
                if ((label.Current - target).sqrMagnitude > ScaleSettle * ScaleSettle || Mathf.Abs(label.Progress - targetProgress) > LabelSettle)
                {
                    label.Current = Vector3.Lerp(label.Current, target, k);
                    label.Progress = Mathf.Lerp(label.Progress, targetProgress, k);
                    if ((label.Current - target).sqrMagnitude <= ScaleSettle * ScaleSettle)
                    {
                        label.Current = target;
                    }
                    if (Mathf.Abs(label.Progress - targetProgress) <= LabelSettle)
                    {
                        label.Progress = targetProgress;
                    }
                    if (label.Fade)
                    {
                        ApplyFade(label, label.Progress);
                    }
                    changed = true;
                }
                var scale = label.Pulse ? 1f + pulse : 1f;
                // Offsetting by ScaleCenter × (1 − scale) keeps the label-local point ScaleCenter
                // fixed while the label scales. Pulse 0.1 with ScaleCenter (0.2, 0, 0) moves the
                // label by −0.02 on X, and 0.2 × 1.1 − 0.02 = 0.2.
                var localPos = label.Current + label.ScaleCenter * (1f - scale);
                var localScale = Vector3.one * scale;
                if (label.Tr.localPosition != localPos)
                {
                    label.Tr.localPosition = localPos;
                    changed = true;
                }
                if (label.Tr.localScale != localScale)
                {
                    label.Tr.localScale = localScale;
                    changed = true;
                }
            }
            // Any moved, rescaled or fading label extends the render hold.
            if (changed)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Per-frame driver, where k is the ease fraction. With animationOwned, tilt and host scale
        /// stay where they are and the tilt is only composed with innerRotation. Otherwise the
        /// hover tilt follows the cursor (or SimulatedCursor) and the host scale eases toward 1.06.
        /// </summary>
        public void Tick(float k, bool isHovered, bool simulated, Quaternion innerRotation, bool animationOwned)
        {
            if (AnimPivot == null)
            {
                return;
            }
            var changed = false;

            if (!animationOwned)
            {
                var tiltX = 0f;
                var tiltY = 0f;
                if (isHovered)
                {
                    // Cursor (0.5, −1) gives tiltX −8° and tiltY −4°: a vertical offset tips the
                    // card around X and a horizontal offset around Y.
                    var nc = simulated ? SimulatedCursor : NormalizedCursor();
                    tiltX = nc.y * HoverTiltDeg;
                    tiltY = -nc.x * HoverTiltDeg;
                }
                if (IdleWobbleDeg > 0f)
                {
                    tiltY += Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / IdleWobblePeriodSec) * IdleWobbleDeg;
                }
                var targetTilt = Quaternion.Euler(tiltX, tiltY, 0f);
                if (Quaternion.Angle(tiltRotation, targetTilt) > TiltSettleDeg)
                {
                    tiltRotation = Quaternion.Slerp(tiltRotation, targetTilt, k);
                    if (Quaternion.Angle(tiltRotation, targetTilt) <= TiltSettleDeg)
                    {
                        tiltRotation = targetTilt;
                    }
                }
                // Host scale is a 2D UI change, not a change to the rendered texture, so it does
                // not set changed.
                var targetScale = Vector3.one * (isHovered ? HoverScale : 1f);
                var hostScale = host.transform.localScale;
                if ((hostScale - targetScale).sqrMagnitude > ScaleSettle * ScaleSettle)
                {
                    hostScale = Vector3.Lerp(hostScale, targetScale, k);
                    if ((hostScale - targetScale).sqrMagnitude <= ScaleSettle * ScaleSettle)
                    {
                        hostScale = targetScale;
                    }
                    host.transform.localScale = hostScale;
                }
            }
            // Tilt is applied on top of the caller's inner rotation.
            var targetLocalRotation = tiltRotation * innerRotation;
            if (Quaternion.Angle(AnimPivot.localRotation, targetLocalRotation) > 0.001f)
            {
                AnimPivot.localRotation = targetLocalRotation;
                changed = true;
            }

            // The shadow follows the host's scale and offset. Like the host scale, this is UI-only
            // and does not set changed.
            if (shadowRt != null)
            {
                var hostScale = host.transform.localScale;
                var targetPosition = rectTr.anchoredPosition + ShadowOffset * hostScale.x;
                if (shadowRt.localScale != hostScale)
                {
                    shadowRt.localScale = hostScale;
                }
                if (shadowRt.anchoredPosition != targetPosition)
                {
                    shadowRt.anchoredPosition = targetPosition;
                }
            }

            if (OutlinePost != null)
            {
                var targetColor = isHovered ? OutlineHoverColor : OutlineIdleColor;
                if (ColorDiffers(outlineColor, targetColor))
                {
                    outlineColor = Color.Lerp(outlineColor, targetColor, k);
                    if (!ColorDiffers(outlineColor, targetColor))
                    {
                        outlineColor = targetColor;
                    }
                    PushOutlineColor();
                    changed = true;
                }
            }

            ChangedThisFrame = changed;
            // Hovering keeps extending the hold even when nothing eased this frame.
            // ApplyRenderState then switches the camera for this frame.
            if (changed || isHovered)
            {
                Invalidate();
            }
            ApplyRenderState();
        }

        /// <summary>
        /// True when any channel, alpha included, differs by more than ColorSettle (0.001953125).
        /// </summary>
        static bool ColorDiffers(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) > ColorSettle || Mathf.Abs(a.g - b.g) > ColorSettle || Mathf.Abs(a.b - b.b) > ColorSettle || Mathf.Abs(a.a - b.a) > ColorSettle;
        }

        // Multiplier on the outline's color only; widths are untouched.
        public void SetOutlineKeep(float keep)
        {
            // keep is clamped to [0, 1]. A keep of 0.5 turns the white hover outline into (0.5,
            // 0.5, 0.5, 1), with alpha untouched.
            outlineKeep = Mathf.Clamp01(keep);
            PushOutlineColor();
            Invalidate();
        }

        /// <summary>
        /// Sends outlineColor multiplied by outlineKeep to both the outline and the flame. Tick
        /// eases the unmultiplied colour, so the keep survives hover changes.
        /// </summary>
        void PushOutlineColor()
        {
            if (OutlinePost == null)
            {
                return;
            }
            var kept = new Color(outlineColor.r * outlineKeep, outlineColor.g * outlineKeep, outlineColor.b * outlineKeep, outlineColor.a);
            OutlinePost.Color = kept;
            OutlinePost.FlameColor = kept;
        }

        // Normalized cursor offset in [-1, 1] on each axis from the RawImage rect's center.
        public Vector2 NormalizedCursor()
        {
            // Screen-space overlay canvases map screen points with a null camera; other render
            // modes use the canvas's world camera.
            var canvas = host.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.worldCamera;
            }
            Vector2 local;
            if (rectTr == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTr, Input.mousePosition, cam, out local))
            {
                return Vector2.zero;
            }
            var rect = rectTr.rect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return Vector2.zero;
            }
            // Example: on a 906-wide rect, a cursor 226.5 units right of centre gives x = 0.5, and
            // positions past the edges clamp to ±1. A failed mapping or an empty rect returns
            // zero, which leaves the hover tilt flat.
            return new Vector2(Mathf.Clamp((local.x - rect.center.x) / (rect.width * 0.5f), -1f, 1f), Mathf.Clamp((local.y - rect.center.y) / (rect.height * 0.5f), -1f, 1f));
        }

        // Injected normalized cursor used instead of the live mouse when simulating.
        public static Vector2 SimulatedCursor = new Vector2(0.6f, 0.6f);

        static readonly float IdleWobbleDeg = 0f;
        const float IdleWobblePeriodSec = 3.5f;

        public static void PlayHoverSound()
        {
            try
            {
                // The sound reference is resolved once for all rigs. The fallback is stored before
                // the lookup, so if the lookup finds nothing or throws, the fallback stays and the
                // lookup is not repeated. Failures are logged only the first time.
                if (hoverSoundRef == null)
                {
                    hoverSoundRef = HoverSoundRefFallback;
                    var page = UiFactory.GetCampaignButton();
                    var sounds = page != null ? page.GetComponent<UISounds>() : null;
                    if (sounds != null && !string.IsNullOrEmpty(sounds.EnterRef))
                    {
                        hoverSoundRef = sounds.EnterRef;
                    }
                }
                var player = ServiceLocator.GetService<SoundPlayer>();
                if (player != null)
                {
                    player.PlaySoundEffect(hoverSoundRef, 1f, Vector3.zero, SoundEffectVariations.MaterialType.Standard, null, 1f);
                }
            }
            catch (Exception ex)
            {
                if (!hoverSoundWarned)
                {
                    hoverSoundWarned = true;
                    Log.Warn($"Hover sound failed ({ex.Message}); hover stays silent.");
                }
            }
        }

        const string HoverSoundRefFallback = "UI/Hover";

        static string hoverSoundRef;
        static bool hoverSoundWarned;

        public void Cleanup()
        {
            // The shadow, which shows the same texture, goes first, and the camera detaches before
            // the texture returns to the pool. Destroying Root removes the camera, pivot, overlay
            // and all rig content; Owned assets are destroyed separately. The light reference is
            // given back only if this rig claimed it, and the last reference destroys the light.
            if (shadowRt != null)
            {
                UnityEngine.Object.Destroy(shadowRt.gameObject);
                shadowRt = null;
            }
            // Drop the target before returning the texture to the pool.
            if (Camera != null)
            {
                Camera.targetTexture = null;
            }
            if (Rt != null)
            {
                ReleaseRt(Rt);
                Rt = null;
            }
            if (Root != null)
            {
                UnityEngine.Object.Destroy(Root.gameObject);
                Root = null;
            }
            foreach (var asset in Owned)
            {
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }
            Owned.Clear();
            SlideLabels.Clear();
            OutlinePost = null;
            TintPost = null;
            AnimPivot = null;
            Overlay = null;
            Camera = null;
            if (lightClaimed)
            {
                lightClaimed = false;
                --lightRefCount;
                if (lightRefCount <= 0 && sharedLight != null)
                {
                    UnityEngine.Object.Destroy(sharedLight.gameObject);
                    sharedLight = null;
                }
            }
        }

        // Shared invalidation generation; each rig compares it once per ApplyRenderState.
        static int invalidateGeneration;
        /// <summary>
        /// Generation this rig last acted on. Frame syncs it to the current generation.
        /// </summary>
        int seenGeneration;

        /// <summary>
        /// Height of the model's share of the card: 668 / 1.4 ≈ 477.1 UI units.
        /// </summary>
        public static float VisibleUiHeight {
            get {
                return CardUiHeight / (1f + FramePadding);
            }
        }

        /// <summary>
        /// Slide state for one part. Hidden is local to the part's parent and Shown is
        /// Overlay-local. Current is the eased position before the pulse offset, Target true means
        /// shown, and Progress runs from 0 to 1 for the fade. Text and Icon are the components
        /// whose alpha fades.
        /// </summary>
        public class SlideLabel
        {
            public Transform Tr;
            public Vector3 Hidden;
            public Vector3 Shown;
            public bool Target;
            public Vector3 Current;
            public bool Pulse;
            public Vector3 ScaleCenter;
            public float Progress;
            public bool Fade;
            public TextMeshPro Text;
            public SpriteRenderer Icon;
        }
    }
}
