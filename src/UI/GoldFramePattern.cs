/*
 * Keeps a static pool of offscreen gold-frame renders, one per string key built from size, clamped
 * antialiasing and optional tint, and hands the same entry to every caller asking for that key.
 * Claim and Release count references, and the last Release tears the entry down; BeginShow and
 * EndShow count visible cards. The hidden host object's Update calls Tick every frame, which
 * advances the gold animation and keeps the rig cameras enabled only while some card is shown.
 * CompositeFor hands out materials that sample the rig's render texture and the separate sparkle
 * texture, which a second camera sharing the first one's depth fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The live gold frame as a shared animated image: the card prefab is rendered offscreen by a
    /// <see cref="PreviewRig"/> with its frame material slots carrying the gold material, and the result is
    /// composited through <see cref="CardAssets.CardCompositeMaterial"/> (a gold-only flavor and one stacked over
    /// a face). A pool entry is one (size, msaa, tint) pattern with its own offscreen rig, shared by every card
    /// displaying it and rendered only while at least one of them is shown (<see cref="GoldFrameHost"/>).
    /// </summary>
    public static class GoldFramePattern
    {
        /// <summary>
        /// Property IDs looked up once and reused by the HasProperty checks and the SetFloat and
        /// SetTexture calls on the composite and depth-only materials.
        /// </summary>
        private static readonly int GoldTexId = Shader.PropertyToID("_GoldTex");
        private static readonly int GoldOnId = Shader.PropertyToID("_GoldOn");
        private static readonly int SparkleTexId = Shader.PropertyToID("_SparkleTex");
        private static readonly int FaceOnId = Shader.PropertyToID("_FaceOn");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int PremulId = Shader.PropertyToID("_Premul");
        private static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        /// <summary>The name prefix of the card prefab's frame material slots.</summary>
        public const string FrameMaterialPrefix = "Card Frame Material";

        /// <summary>
        /// The live pool, searched linearly by Key; no two entries in it share an Index.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Static, so only the first build failure of the session is logged; later failures fall
        /// back silently.
        /// </summary>
        private static bool warnedBuild;

        /// <summary>
        /// True only when face patterns report support, both shared materials exist, the composite
        /// has the gold and sparkle texture slots, and the flat color material has the color mask
        /// used for depth-only drawing.
        /// </summary>
        public static bool KeyholeSupported => FacePattern.Supported
            && CardAssets.CardCompositeMaterial != null && CardAssets.FlatColorMaterial != null
            && CardAssets.CardCompositeMaterial.HasProperty(GoldTexId)
            && CardAssets.CardCompositeMaterial.HasProperty(SparkleTexId)
            && CardAssets.FlatColorMaterial.HasProperty(ColorMaskId);

        /// <summary>
        /// Refs counts Claim calls not yet matched by Release, and Shown counts cards currently
        /// visible. RenderedFrame holds the Time.frameCount of the last render, with -1 meaning
        /// never rendered.
        /// </summary>
        public class Entry
        {
            public string Key;
            public GoldMaterial.Settings Settings;
            public Color? Tint;
            public int Refs;
            public int Shown;
            public int Index;
            public PreviewRig Rig;
            public GoldFrameHost Host;
            public GoldMaterial Gold;
            public GoldSparkles Sparkles;
            internal Material DepthOnly, GoldOnlyComposite, FaceComposite;
            internal FacePattern.Entry CompositeFace;
            internal Camera SparkleCamera;
            internal RenderTexture SparkleRt;
            internal CommandBuffer SparkleClear;
            internal int RenderedFrame = -1;
        }

        /// <summary>Gets the pattern of a (size, msaa, tint) key, building it (one offscreen rig per key) on first use.</summary>
        /// <returns>The shared entry, or null when the render graph could not be built (live gold frames apply).</returns>
        public static Entry Claim(int width, int height, int msaa, Color? tint = null)
        {
            // For example, 256, 384, msaa 0 and a red tint give "256x384x1#FF0000", and no tint
            // drops the suffix. Because msaa is clamped here but passed unclamped to Build, msaa 0
            // and 1 share an entry built with whichever value arrived first.
            string key = width + "x" + height + "x" + Mathf.Clamp(msaa, 1, 255)
                + (tint.HasValue ? "#" + ColorUtility.ToHtmlStringRGB(tint.Value) : "");
            // Find can also drop a stale entry whose rig camera is gone, in which case a fresh one
            // is built below.
            Entry entry = Find(key);
            if (entry == null)
            {
                entry = Build(key, width, height, msaa, tint);
                // A failed build adds nothing to the pool and takes no reference, so the caller
                // stays on live frames and must not Release.
                if (entry == null)
                    return null;
                entries.Add(entry);
            }
            // New and found entries both take a reference here, so every successful Claim needs
            // exactly one Release.
            entry.Refs++;
            return entry;
        }

        public static void Release(Entry entry)
        {
            if (entry == null)
                return;
            // At zero the entry leaves the pool and its rig, textures, materials and host object
            // are destroyed, so a later Claim of the same key builds a new one.
            entry.Refs--;
            if (entry.Refs > 0)
                return;
            entries.Remove(entry);
            Destroy(entry);
        }

        /// <summary>A card displaying the pattern became visible; the first one renders it right away</summary>
        public static void BeginShow(Entry entry)
        {
            if (entry == null)
                return;
            // Only the change from zero to one renders immediately, so the first card has an image
            // this frame. The camera itself is enabled by the next Tick.
            entry.Shown++;
            if (entry.Shown == 1)
                Render(entry);
        }

        public static void EndShow(Entry entry)
        {
            // Unmatched calls cannot drive the count negative. The cameras switch off at the next
            // Tick once it reaches zero.
            if (entry != null && entry.Shown > 0)
                entry.Shown--;
        }

        /// <summary>The composite material with the rendered frame: stacked over a face when one is given, the gold-only composite otherwise</summary>
        public static Material CompositeFor(Entry entry, FacePattern.Entry face)
        {
            if (entry == null)
                return null;
            // Without a usable face, the gold-only composite is built once on demand and reused.
            if (face == null || face.Composite == null)
            {
                if (entry.GoldOnlyComposite == null)
                    entry.GoldOnlyComposite = MakeComposite(entry, null);
                return entry.GoldOnlyComposite;
            }
            // Only one face composite is cached per entry. Asking for a different face destroys
            // the previous material, so a material returned for another face must not be kept past
            // this call.
            if (entry.FaceComposite == null || entry.CompositeFace != face)
            {
                if (entry.FaceComposite != null)
                    UnityEngine.Object.Destroy(entry.FaceComposite);
                entry.FaceComposite = MakeComposite(entry, face);
                entry.CompositeFace = face;
            }
            return entry.FaceComposite;
        }

        /// <summary>
        /// Starts a card's sparkle systems and, where the pattern has a matching system, copies its current particles
        /// into them so the card does not start from an empty first frame.
        /// </summary>
        public static void CopySparkles(Entry entry, GoldSparkles target)
        {
            if (target == null)
                return;
            GoldSparkles source = entry != null ? entry.Sparkles : null;
            // The buffer starts empty and only grows to the largest maxParticles met, so one array
            // serves every system.
            ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[0];
            for (int i = 0; i < target.Systems.Count; i++)
            {
                ParticleSystem system = target.Systems[i];
                if (system == null)
                    continue;
                // Every non-null target system is started, even when there is nothing to copy into
                // it.
                system.Play(true);
                // Systems are matched by position, so the i-th target system copies from the i-th
                // pattern system. Both lists must therefore come from attachments made in the same
                // order.
                ParticleSystem source_system = source != null && i < source.Systems.Count ? source.Systems[i] : null;
                if (source_system == null)
                    continue;
                if (buffer.Length < source_system.main.maxParticles)
                    buffer = new ParticleSystem.Particle[source_system.main.maxParticles];
                // GetParticles fills at most the buffer's length and returns how many it wrote,
                // and SetParticles replaces the target's live particles with exactly that many.
                int count = source_system.GetParticles(buffer);
                system.SetParticles(buffer, count);
            }
        }

        public static void StopSparkles(GoldSparkles target)
        {
            if (target == null)
                return;
            foreach (ParticleSystem system in target.Systems)
            {
                if (system != null)
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Puts the gold sparkles of the crown preset on a card. While the systems are attached, the card's enabled mesh
        /// renderers without a frame material slot are hidden, so only the frame is taken into account. Returns the
        /// sparkles; null when the preset has none or their material is missing.
        /// </summary>
        public static GoldSparkles AttachFrameSparkles(GameObject card, GoldMaterial.Settings settings = null)
        {
            GoldMaterial.ShippedPreset preset = GoldMaterial.CrownPreset;
            if (card == null || preset == null || !preset.View.Sparkles)
                return null;
            CardAssets.GoldVariant gold = preset.GoldVariant;
            Material mat = CardAssets.MaterialAt(gold.SparklePath);
            if (mat == null)
                return null;
            // Non-frame renderers are disabled only while GoldSparkles.Attach runs. The finally
            // block turns them back on even if Attach throws, and renderers that were already
            // disabled are left as they were.
            List<MeshRenderer> hidden = new List<MeshRenderer>();
            foreach (MeshRenderer renderer in card.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.enabled && !HasFrameSlot(renderer))
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            }
            GoldSparkles sparkles;
            try
            {
                sparkles = GoldSparkles.Attach(card, mat, gold.NewStyle());
                if (sparkles != null)
                    sparkles.Apply(settings ?? preset.Settings);
            }
            finally
            {
                foreach (MeshRenderer renderer in hidden) renderer.enabled = true;
            }
            return sparkles;
        }

        /// <summary>True for the card frame prefab's gold-frame material slots</summary>
        public static bool IsFrameMaterial(Material material)
            => material != null && material.name.StartsWith(FrameMaterialPrefix, StringComparison.Ordinal);

        /// <summary>
        /// True when any shared slot's material name starts with the frame prefix under an ordinal
        /// comparison; null slots are skipped.
        /// </summary>
        private static bool HasFrameSlot(Renderer r)
        {
            foreach (Material material in r.sharedMaterials)
                if (IsFrameMaterial(material))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the entry for the key only while its rig camera still exists. A stale match is
        /// removed and torn down, and the method returns at once rather than keep iterating a list
        /// it just changed.
        /// </summary>
        private static Entry Find(string key)
        {
            foreach (Entry entry in entries)
            {
                if (entry.Key != key)
                    continue;
                if (entry.Rig != null && entry.Rig.Camera != null)
                    return entry;
                entries.Remove(entry);
                Destroy(entry);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns the smallest non-negative index not used by any pooled entry. With entries
        /// holding 0, 1 and 3, it returns 2, so indexes of released entries are reused.
        /// </summary>
        private static int FreeIndex()
        {
            int index = 0;
            while (true)
            {
                bool taken = false;
                foreach (Entry entry in entries)
                    if (entry.Index == index) { taken = true; break; }
                if (!taken)
                    return index;
                index++;
            }
        }

        /// <summary>Builds the pattern's rig: the card prefab in its own preview rig with the gold on its frame slots; any failure keeps the caller on live gold frames</summary>
        private static Entry Build(string key, int width, int height, int msaa, Color? tint)
        {
            GameObject prefab = CardAssets.CardPrefab;
            GoldMaterial.ShippedPreset preset = GoldMaterial.CrownPreset;
            // A tint recolors a copy of the preset settings through WithColor; no tint uses the
            // preset settings as they are. A missing preset gives null settings, which the gold
            // null check below catches.
            GoldMaterial.Settings settings = preset != null && tint.HasValue
                ? preset.Settings.WithColor(tint.Value) : preset?.Settings;
            GoldMaterial gold = GoldMaterial.FromPreset(preset, settings);
            if (prefab == null || gold == null || CardAssets.FlatColorMaterial == null)
            {
                // No entry owns the gold material yet, so it has to be destroyed here.
                gold?.Destroy();
                return null;
            }
            // The entry is created before the try so the catch block can destroy whatever part of
            // it was already built.
            Entry entry = new Entry { Key = key, Gold = gold, Settings = settings, Tint = tint, Index = FreeIndex() };
            try
            {
                // The host object is hidden, kept across scene loads and has its image disabled;
                // it exists only so GoldFrameHost's Update can drive Tick.
                GameObject host_object = new GameObject("GoldFramePattern_" + width + "x" + height, typeof(RectTransform), typeof(RawImage));
                host_object.hideFlags = HideFlags.HideInHierarchy;
                UnityEngine.Object.DontDestroyOnLoad(host_object);
                host_object.GetComponent<RawImage>().enabled = false;
                entry.Host = host_object.AddComponent<GoldFrameHost>();
                entry.Host.Entry = entry;

                PreviewRig rig = new PreviewRig(entry.Host);
                entry.Rig = rig;
                // The point returned for the entry's Index becomes the card's world center below.
                Vector3 target = rig.AllocateReserved("GoldFrameRig_" + width + "x" + height, entry.Index);
                UnityEngine.Object.DontDestroyOnLoad(rig.Root.gameObject);

                Transform face = new GameObject("FacePivot").transform;
                face.SetParent(rig.AnimPivot, false);
                face.localRotation = PreviewRig.TablePose;
                GameObject card = UnityEngine.Object.Instantiate(prefab, face, false);
                card.name = "Card";
                card.transform.localPosition = Vector3.zero;
                card.transform.localRotation = Quaternion.identity;

                Bounds bounds = PreviewRig.ComputeBounds(card.transform);
                // The pivot moves by target minus the bounds center, so a center of (0,1,0) and a
                // target of (10,0,0) give a move of (10,-1,0). The bounds are updated to match
                // because the move is a pure translation.
                face.position += target - bounds.center;
                bounds.center = target;

                Transform icon = PreviewRig.FindChild(card.transform, "Faction Icon");
                MeshRenderer icon_mesh = icon != null ? icon.GetComponent<MeshRenderer>() : null;
                // The faction icon is disabled before the split, so SplitSparkles, which collects
                // only enabled meshes, never lets the mesh pass draw it.
                if (icon_mesh != null)
                    icon_mesh.enabled = false;

                // Sparkles attach before the slot swap below because AttachFrameSparkles picks
                // renderers by frame slot names, which the swap overwrites with the gold material.
                entry.Sparkles = AttachFrameSparkles(card, settings);

                // frame slots carry the entry's gold; every other slot only writes depth
                entry.DepthOnly = new Material(CardAssets.FlatColorMaterial) { name = "GoldFrameDepthOnly" };
                // A color mask of zero writes depth without color, so non-frame parts still hide
                // the frame and the sparkles behind them. Back faces are culled.
                entry.DepthOnly.SetFloat(ColorMaskId, 0);
                entry.DepthOnly.SetFloat(CullId, (float)CullMode.Back);
                int frame_slots = 0;
                foreach (MeshRenderer renderer in card.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Probes and shadows are off so the offscreen image depends only on the
                    // assigned materials.
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (IsFrameMaterial(materials[i]))
                        {
                            materials[i] = gold.Mat;
                            frame_slots++;
                        }
                        else
                            materials[i] = entry.DepthOnly;
                    }
                    renderer.sharedMaterials = materials;
                }
                // Without any frame slot nothing gold would be drawn, so the throw sends the build
                // into the fallback path.
                if (frame_slots == 0)
                    throw new Exception("no '" + FrameMaterialPrefix + "' in the card prefab");

                // The composite samples this texture at card size, so a rig that framed any other
                // size is treated as a failed build.
                rig.Frame(bounds, height, false, msaa, width);
                if (rig.Rt.width != width || rig.Rt.height != height)
                    throw new Exception("framed " + rig.Rt.width + "x" + rig.Rt.height + ", the cards "
                        + width + "x" + height);
                if (rig.OutlinePost != null)
                    rig.OutlinePost.Stroke = false;
                if (entry.Sparkles != null)
                    SplitSparkles(entry, card);
                // The camera stays off after the build; it renders only through Render or while
                // Tick enables it for shown cards.
                rig.Camera.enabled = false;
                Log.Debug("Gold frame pattern " + width + "x" + height + " (msaa " + msaa + "): " + frame_slots
                    + " frame slots, sparkles " + (entry.Sparkles != null
                        ? entry.Sparkles.SurfaceEmission ? "on the frame" : "on the bounds" : "off"));
                return entry;
            }
            catch (Exception exception)
            {
                // Only the first failure is logged, to avoid a warning for every card that claims
                // a broken size.
                if (!warnedBuild)
                {
                    warnedBuild = true;
                    Log.Warn("Gold frame pattern " + width + "x" + height + " failed (" + exception.Message
                        + "); gold frames render live.");
                }
                // Destroy checks each field for null, so it also tears down a partly built entry.
                Destroy(entry);
                return null;
            }
        }

        /// <summary>
        /// Splits a pattern's rendering: the rig camera draws the card's meshes, and a second camera sharing its depth
        /// draws only the sparkle particles into their own texture.
        /// </summary>
        private static void SplitSparkles(Entry entry, GameObject card)
        {
            Camera view = entry.Rig.Camera;
            RenderTexture target = entry.Rig.Rt;
            List<Renderer> meshes = new List<Renderer>();
            foreach (MeshRenderer renderer in card.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.enabled)
                    meshes.Add(renderer);
            List<Renderer> particles = new List<Renderer>();
            foreach (ParticleSystem system in entry.Sparkles.Systems)
            {
                ParticleSystemRenderer renderer = system != null ? system.GetComponent<ParticleSystemRenderer>() : null;
                if (renderer != null)
                    particles.Add(renderer);
            }

            // Same size and antialiasing as the mesh target but without its own depth, because the
            // overlay camera borrows the mesh target's depth buffer.
            RenderTexture overlay = new RenderTexture(target.width, target.height, 0, RenderTextureFormat.ARGB32)
            {
                name = "GoldFrameSparkles_" + target.width + "x" + target.height, antiAliasing = target.antiAliasing
            };
            entry.SparkleRt = overlay;
            entry.SparkleRt.Create();
            GameObject overlay_camera_object = new GameObject("SparkleCamera", typeof(Camera));
            overlay_camera_object.transform.SetParent(view.transform.parent, false);
            overlay_camera_object.transform.position = view.transform.position;
            overlay_camera_object.transform.rotation = view.transform.rotation;
            overlay_camera_object.layer = view.gameObject.layer;
            Camera overlay_camera = overlay_camera_object.GetComponent<Camera>();
            // CopyFrom takes over the view's projection and culling, then the lines below override
            // ordering, clearing and targets. Depth one higher orders the overlay after the mesh
            // camera when both are enabled.
            overlay_camera.CopyFrom(view);
            overlay_camera.depth = view.depth + 1;
            // No camera clear keeps the depth written by the mesh pass, so the frame hides
            // sparkles behind it. The command buffer clears only color, to transparent, before
            // opaque drawing.
            overlay_camera.clearFlags = CameraClearFlags.Nothing;
            overlay_camera.allowHDR = false;
            overlay_camera.useOcclusionCulling = false;
            overlay_camera.SetTargetBuffers(entry.SparkleRt.colorBuffer, target.depthBuffer);
            entry.SparkleClear = new CommandBuffer { name = "Gold sparkles clear" };
            entry.SparkleClear.ClearRenderTarget(false, true, Color.clear);
            overlay_camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, entry.SparkleClear);
            overlay_camera.enabled = false;
            entry.SparkleCamera = overlay_camera;

            // Both cameras share the same renderer arrays, and each one's split component flips
            // their enabled state before culling: the view draws meshes only, and the overlay
            // draws particles only.
            GoldSparkleSplit split = view.gameObject.AddComponent<GoldSparkleSplit>();
            split.Meshes = meshes.ToArray();
            split.Sparkles = particles.ToArray();
            GoldSparkleSplit overlay_split = overlay_camera_object.AddComponent<GoldSparkleSplit>();
            overlay_split.Meshes = split.Meshes;
            overlay_split.Sparkles = split.Sparkles;
            overlay_split.SparklePass = true;
        }

        /// <summary>A composite slot material over the pattern's gold texture and sparkle target, in its color body flavor</summary>
        private static Material MakeComposite(Entry entry, FacePattern.Entry face)
        {
            // Each composite is a new copy of the face composite or of the shared card composite,
            // so per-entry textures and flags never touch the source material.
            Material composite = new Material(face != null ? face.Composite : CardAssets.CardCompositeMaterial)
            {
                name = "GoldFrameComposite" + (face != null ? "+Face" : "")
            };
            composite.SetFloat(FaceOnId, face != null ? 1f : 0f);
            composite.SetTexture(GoldTexId, entry.Rig != null ? entry.Rig.Rt : null);
            composite.SetFloat(GoldOnId, 1f);
            // Without a sparkle target the black texture stands in, so the sparkle input is always
            // bound.
            composite.SetTexture(SparkleTexId, entry.SparkleRt != null ? (Texture)entry.SparkleRt : Texture2D.blackTexture);
            // Blend One with the premultiplied flag treats the rendered colors as already
            // multiplied by alpha.
            composite.SetFloat(SrcBlendId, (float)BlendMode.One);
            composite.SetFloat(PremulId, 1f);
            return composite;
        }

        private static void Render(Entry entry)
        {
            // At most one manual render per frame, and none while Tick reports the cameras as
            // rendering automatically this frame.
            if (entry.Rig == null || entry.Rig.Camera == null || entry.RenderedFrame == Time.frameCount)
                return;
            entry.RenderedFrame = Time.frameCount;
            // The mesh camera renders first, so the shared depth is filled before the sparkle pass
            // tests against it.
            entry.Rig.Camera.Render();
            if (entry.SparkleCamera != null)
                entry.SparkleCamera.Render();
        }

        internal static void Tick(Entry entry)
        {
            if (entry == null)
                return;
            // The gold animation advances on unscaled time every frame, even while no card is
            // shown.
            entry.Gold?.Tick(Time.unscaledDeltaTime);
            if (entry.Rig == null || entry.Rig.Camera == null)
                return;
            bool on = entry.Shown > 0;
            if (entry.Rig.Camera.enabled != on)
                entry.Rig.Camera.enabled = on;
            if (entry.SparkleCamera != null && entry.SparkleCamera.enabled != on)
                entry.SparkleCamera.enabled = on;
            // Marking the frame as rendered keeps a BeginShow later in this frame from rendering
            // again, since enabled cameras already render on their own.
            if (on)
                entry.RenderedFrame = Time.frameCount;
        }

        private static void Destroy(Entry entry)
        {
            if (entry.GoldOnlyComposite != null) UnityEngine.Object.Destroy(entry.GoldOnlyComposite);
            if (entry.FaceComposite != null) UnityEngine.Object.Destroy(entry.FaceComposite);
            if (entry.DepthOnly != null) UnityEngine.Object.Destroy(entry.DepthOnly);
            entry.DepthOnly = entry.GoldOnlyComposite = entry.FaceComposite = null;
            entry.CompositeFace = null;
            if (entry.SparkleCamera != null)
                entry.SparkleCamera.targetTexture = null;
            entry.SparkleClear?.Release();
            if (entry.SparkleRt != null)
            {
                entry.SparkleRt.Release();
                UnityEngine.Object.Destroy(entry.SparkleRt);
            }
            entry.SparkleCamera = null;
            entry.SparkleClear = null;
            entry.SparkleRt = null;
            entry.Rig?.Cleanup();
            entry.Rig = null;
            entry.Sparkles = null;
            entry.Gold?.Destroy();
            entry.Gold = null;
            // Destroying the host object stops its Update, so Tick no longer runs for this entry.
            if (entry.Host != null)
                UnityEngine.Object.Destroy(entry.Host.gameObject);
            entry.Host = null;
        }
    }

    /// <summary>
    /// Before its camera culls, shows either the card's meshes or only its sparkle particles, depending on whether
    /// the camera is the sparkle pass.
    /// </summary>
    public class GoldSparkleSplit : MonoBehaviour
    {
        internal Renderer[] Meshes;
        internal Renderer[] Sparkles;
        internal bool SparklePass;

        /// <summary>
        /// OnPreCull runs on each camera this component sits on, just before that camera culls. The
        /// renderers therefore keep whatever state the most recently rendered camera left them in.
        /// </summary>
        private void OnPreCull()
        {
            if (Meshes != null)
                foreach (Renderer renderer in Meshes)
                    if (renderer != null)
                        renderer.enabled = !SparklePass;
            if (Sparkles != null)
                foreach (Renderer renderer in Sparkles)
                    if (renderer != null)
                        renderer.enabled = SparklePass;
        }
    }

    /// <summary>Per-frame ticker of one gold frame pattern: animation and camera activity follow the displaying cards</summary>
    public class GoldFrameHost : MonoBehaviour
    {
        internal GoldFramePattern.Entry Entry;

        /// <summary>
        /// Runs once per frame while the host is active; Tick ignores a null entry.
        /// </summary>
        private void Update() => GoldFramePattern.Tick(Entry);
    }
}
