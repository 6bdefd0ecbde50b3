/*
 * Renders a gold prefab model into a private RenderTexture with its own camera, and shows that
 * texture in a UI RawImage sized to the image's on-screen pixels. A subclass loads assets with
 * LoadAssets and places the image with Spawn. It then builds the camera with BuildRig, adds the
 * model and optional sparkles, and points the camera with Aim. LateUpdate does nothing until a
 * camera exists; after that, each frame it turns rendering off while the image is faded out, or
 * else resizes the target, mirrors it into the shadow and calls Animate and the gold Tick.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RtFormat = UnityEngine.RenderTextureFormat;

namespace RoguelikeMode.Roguelike.UI {

    public abstract class TitleRig : MonoBehaviour {
        protected const string PresetName = "gold-material";
        const int MinRtPx = 64;

        /// <summary>
        /// Shared by every rig, so each `what` label logs its missing-asset warning only once.
        /// </summary>
        static readonly HashSet<string> warnedMissing = new HashSet<string>();

        protected RawImage image;
        protected RectTransform rect;
        protected Transform worldRoot;
        protected Camera cam;
        protected GoldMaterial gold;
        protected GoldSparkles sparkles;
        protected GameObject model;
        protected Vector2 shadowOffset;
        protected int msaa = 4;
        RawImage shadow;
        RenderTexture rt;
        bool hidden;

        protected sealed class RigAssets {
            public GoldMaterial.ShippedPreset Preset;
            public CardAssets.GoldVariant Variant;
            public Material Gold;
            public Material Composite;
            public GameObject Prefab;
        }

        protected abstract void Animate(float dt);

        protected static RigAssets LoadAssets(string modelPath, string what) {
            var preset = GoldMaterial.CrownPreset;
            var variant = preset.GoldVariant;
            var a = new RigAssets {
                Preset = preset,
                Variant = variant,
                Gold = CardAssets.MaterialAt(variant.Path),
                Composite = CardAssets.MaterialAt("Assets/Materials/UIPremultiplied.mat"),
                Prefab = CardAssets.Load<GameObject>(modelPath)
            };
            // The gold material, composite material and prefab are all required; if any one is
            // missing the result is null, and callers must handle that.
            if (a.Gold != null && a.Composite != null && a.Prefab != null) return a;
            if (warnedMissing.Add(what)) {
                Log.Warn(what + " unavailable (gold " + (a.Gold != null) + ", composite "
                    + (a.Composite != null) + ", model " + (a.Prefab != null) + ").");
            }
            return null;
        }

        protected static T Spawn<T>(string name, Transform parent, TextMeshProUGUI title, RigAssets a)
            where T : TitleRig {
            return Spawn<T>(name, parent, title.transform.GetSiblingIndex(), a);
        }

        protected static T Spawn<T>(string name, Transform parent, int siblingIndex, RigAssets a)
            where T : TitleRig {
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            // Taking this index pushes the element already there (the title text, for the first
            // overload) one place later, so the title draws on top of the rig.
            go.transform.SetSiblingIndex(siblingIndex);
            var rig = go.AddComponent<T>();
            rig.rect = go.GetComponent<RectTransform>();
            rig.rect.anchorMin = rig.rect.anchorMax = rig.rect.pivot = new Vector2(0.5f, 0.5f);
            rig.image = go.GetComponent<RawImage>();
            rig.image.raycastTarget = false;
            rig.image.material = a.Composite;
            // Stays clear until EnsureTarget assigns a texture and sets it to white, so no blank
            // white box shows before the first render.
            rig.image.color = Color.clear;
            return rig;
        }

        protected void AddShadow(Vector2 offset, float alpha) {
            var go = new GameObject(name + "Shadow", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(rect.parent, false);
            // Inserting at the rig's own index puts the shadow just before it, so it draws behind
            // the model. It is a sibling rather than a child, so it is kept in place by hand and
            // destroyed by hand.
            go.transform.SetSiblingIndex(rect.GetSiblingIndex());
            shadow = go.GetComponent<RawImage>();
            shadow.raycastTarget = false;
            shadow.color = new Color(0f, 0f, 0f, alpha);
            shadow.enabled = false;
            shadowOffset = offset;
            SyncShadow();
        }

        void SyncShadow() {
            if (shadow == null) return;
            var t = shadow.rectTransform;
            t.anchorMin = rect.anchorMin;
            t.anchorMax = rect.anchorMax;
            t.pivot = rect.pivot;
            t.sizeDelta = rect.sizeDelta;
            // The offset is in anchored units, so the shadow follows the rig's layout with a fixed
            // displacement; for example, (4, -4) puts it 4 right and 4 down.
            t.anchoredPosition = rect.anchoredPosition + shadowOffset;
            t.localScale = rect.localScale;
            // The shadow reuses the same texture, tinted black with the given alpha, so its
            // silhouette matches the model.
            shadow.texture = image.texture;
            shadow.enabled = image.texture != null && image.enabled;
        }

        protected void BuildRig(string name, Vector3 position, float fovDeg) {
            worldRoot = new GameObject(name).transform;
            worldRoot.position = position;
            var camGo = new GameObject("Camera", typeof(Camera));
            camGo.transform.SetParent(worldRoot, false);
            cam = camGo.GetComponent<Camera>();
            // The camera sees only layer 22, which is the layer AddModel puts the model on.
            cam.cullingMask = 1 << 22;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.fieldOfView = fovDeg;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            cam.useOcclusionCulling = false;
            cam.depth = -50f;
        }

        protected void AddModel(Transform parent, RigAssets a, GoldMaterial.Settings settings, string name) {
            model = Object.Instantiate(a.Prefab, parent, false);
            model.name = name;
            PreviewRig.SetLayerRecursively(model, 22);
            gold = new GoldMaterial(a.Gold, a.Variant.Letter);
            gold.Apply(settings);
            gold.ApplyTo(model);
        }

        protected void AddSparkles(RigAssets a, GoldMaterial.Settings settings) {
            // Sparkles are optional per preset. Attach may return null, and then the settings are
            // skipped.
            if (!a.Preset.View.Sparkles) return;
            sparkles = GoldSparkles.Attach(model, CardAssets.MaterialAt(a.Variant.SparklePath),
                a.Variant.NewStyle());
            if (sparkles != null) sparkles.Apply(settings);
        }

        /// <summary>Centers the camera on <paramref name="pivot"/>, its forward along -rotation.z, sized so the
        /// [-halfFrame, halfFrame] square on the pivot's plane exactly fills the frame; clip planes allow reach each way.</summary>
        protected void Aim(Vector3 pivot, Quaternion rotation, float halfFrame, float reach) {
            // This is the distance at which halfFrame spans half the vertical field of view; for
            // example, fov 30° and halfFrame 1 give 1 / tan 15° ≈ 3.73.
            float dist = halfFrame / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            cam.transform.position = pivot + rotation * new Vector3(0f, 0f, -dist);
            cam.transform.rotation = rotation;
            // With dist 3.73 and reach 1, near is 1.365 and far is 4.73. The 0.01 floor keeps near
            // positive when reach exceeds dist.
            cam.nearClipPlane = Mathf.Max(0.01f, (dist - reach) * 0.5f);
            cam.farClipPlane = dist + reach;
        }

        protected virtual void OnHiddenChanged(bool nowHidden) {}

        void LateUpdate() {
            if (cam == null) return;
            // Inherited alpha includes parent CanvasGroup fades, so a faded-out menu counts as
            // hidden.
            bool nowHidden = image.canvasRenderer.GetInheritedAlpha() < 0.01f;
            if (nowHidden != hidden) {
                hidden = nowHidden;
                // These are toggled only when the state flips. While hidden, the camera stops
                // rendering, everything under worldRoot is inactive, and Animate and Tick are
                // skipped.
                cam.enabled = !hidden;
                worldRoot.gameObject.SetActive(!hidden);
                OnHiddenChanged(hidden);
            }
            if (hidden) return;
            EnsureTarget();
            SyncShadow();
            float dt = Time.unscaledDeltaTime;
            Animate(dt);
            if (gold != null) gold.Tick(dt);
        }

        /// <summary>Keep the target at the displayed on-screen size (per axis, so an asymmetric frame keeps its proportions).</summary>
        void EnsureTarget() {
            var canvas = image.canvas;
            float screenPx = 1f;
            if (canvas != null) {
                float cs = canvas.transform.lossyScale.x;
                // Screen pixels per rect unit are the canvas scale factor times the rect's scale
                // relative to the canvas, using x for both axes; for example, a 400 × 100 rect
                // with scaleFactor 2 gives an 800 × 200 target.
                screenPx = canvas.scaleFactor * (cs > 1e-6f ? rect.lossyScale.x / cs : 1f);
            }
            int w = Mathf.Max(MinRtPx, Mathf.RoundToInt(rect.rect.width * screenPx));
            int h = Mathf.Max(MinRtPx, Mathf.RoundToInt(rect.rect.height * screenPx));
            // The texture is rebuilt only when the pixel size changes; both sides are floored at
            // 64.
            if (rt != null && rt.width == w && rt.height == h) return;
            ReleaseTarget();
            rt = new RenderTexture(w, h, 24, RtFormat.ARGB32) { antiAliasing = msaa, name = name };
            rt.Create();
            cam.targetTexture = rt;
            cam.aspect = (float)w / h;
            image.texture = rt;
            image.color = Color.white;
        }

        void ReleaseTarget() {
            // Every user is detached before the texture is released. When no texture exists yet,
            // only the references are cleared.
            if (cam != null) cam.targetTexture = null;
            if (image != null) image.texture = null;
            if (shadow != null) shadow.texture = null;
            if (rt == null) return;
            rt.Release();
            Object.Destroy(rt);
            rt = null;
        }

        protected virtual void OnDestroy() {
            ReleaseTarget();
            // The shadow and worldRoot live outside this GameObject, so they would outlive the rig
            // unless destroyed here.
            if (shadow != null) Object.Destroy(shadow.gameObject);
            if (worldRoot != null) Object.Destroy(worldRoot.gameObject);
            if (gold != null) gold.Destroy();
            gold = null;
        }
    }
}
