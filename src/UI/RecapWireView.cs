/*
 * Draws the scene's opaque meshes a second time with a wireframe material, into a screen-sized
 * MSAA RenderTexture shown by a RawImage. Create clones the shared wire material into a unit copy
 * and a world copy, and collects the renderers to draw. After Bind, each Render call refreshes the
 * target, replays the game camera's view with its own projection, and draws world renderers first
 * and then units through a command buffer that runs immediately. BandRect switches the override
 * and fill parameters on both materials. SceneHidden silences every on-screen camera and later
 * restores the exact settings it saved, and Dispose restores the cameras before freeing the
 * texture, buffer and material copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>A second camera that renders the scene's own geometry as hidden-line wireframe into a world-space target.</summary>
    public sealed class RecapWireView
    {
        /// <summary>
        /// Layer 5 is Unity's built-in UI layer. Renderers on it are left out of the wire view.
        /// </summary>
        const int UiLayer = 5;

        /// <summary>
        /// The property IDs are computed once, so the many Set calls each frame pass ints instead
        /// of hashing strings.
        /// </summary>
        static readonly int WireColorId = Shader.PropertyToID("_WireColor");
        static readonly int FillColorId = Shader.PropertyToID("_FillColor");
        static readonly int WireWidthId = Shader.PropertyToID("_WireWidth");
        static readonly int FadeStartId = Shader.PropertyToID("_FadeStart");
        static readonly int FadeEndId = Shader.PropertyToID("_FadeEnd");
        static readonly int CullId = Shader.PropertyToID("_Cull");
        static readonly int BandRectId = Shader.PropertyToID("_BandRect");
        static readonly int OverrideOnId = Shader.PropertyToID("_OverrideOn");
        static readonly int OverrideWireId = Shader.PropertyToID("_OverrideWire");
        static readonly int OverrideWidthId = Shader.PropertyToID("_OverrideWidth");
        static readonly int OverrideFillId = Shader.PropertyToID("_OverrideFill");
        static readonly int NormalStrengthId = Shader.PropertyToID("_NormalStrength");
        static readonly int DepthStrengthId = Shader.PropertyToID("_DepthStrength");
        static readonly int DepthColorId = Shader.PropertyToID("_DepthColor");
        static readonly int DepthFarId = Shader.PropertyToID("_DepthFar");
        static readonly int ScreenVPId = Shader.PropertyToID("_WireScreenVP");

        /// <summary>
        /// Records what HideScene overwrote on one camera so ShowScene can put it back. Post is
        /// stored only when the layer was enabled, so a layer that was already off stays off after
        /// restore.
        /// </summary>
        struct HiddenCamera
        {
            public Camera Camera;
            public int CullingMask;
            public CameraClearFlags ClearFlags;
            public PostProcessLayer Post;
        }

        /// <summary>
        /// Reads the shared tuning on every access, so edits to RecapTuning.Current reach the next
        /// ApplyMaterials or Render call.
        /// </summary>
        static RecapTuning T => RecapTuning.Current;

        Camera cam;
        Material unitMaterial, worldMaterial;
        RenderTexture rt;
        RawImage image;
        CommandBuffer buffer;
        /// <summary>
        /// The SceneHidden setter checks this flag so HideScene never runs twice in a row. A second
        /// run would record the already silenced mask of 0 and Nothing clear flags, and ShowScene
        /// would then restore those instead of the real settings.
        /// </summary>
        bool sceneHidden;

        /// <summary>Rect handed to the shader as the hollow band. An empty rect turns the band off.</summary>
        public Rect BandRect;

        /// <summary>
        /// Gather rebuilds this list in full. Render walks it twice, once for world items and once
        /// for unit items.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        readonly List<HiddenCamera> hidden = new List<HiddenCamera>();

        /// <summary>Clones the wire material for units and world so per-frame
        /// parameters never touch the shared asset.</summary>
        public static RecapWireView Create(Camera camera)
        {
            // When either the camera or the shared material is missing, Create returns null and
            // allocates nothing, so callers must check for null.
            var shared = CardAssets.WireframeMaterial;
            if (camera == null || shared == null) return null;

            var view = new RecapWireView
            {
                cam = camera,
                unitMaterial = new Material(shared),
                worldMaterial = new Material(shared)
            };
            // The copies get their tuning before the first Render. Later tuning edits need another
            // ApplyMaterials call to reach them.
            view.ApplyMaterials();
            view.buffer = new CommandBuffer { name = "Roguelike Recap Wire" };
            // Renderers are collected only here and when Render finds a gathered renderer
            // destroyed. A renderer that appears later is drawn only after such a re-gather.
            view.Gather();
            return view;
        }

        /// <summary>Pulls the tuning into both material copies. Cheap - safe to call every frame.</summary>
        public void ApplyMaterials()
        {
            // Units get no fade range, 0 to 0. World geometry gets the WorldFadeStart to
            // WorldFadeEnd range.
            SetMaterial(unitMaterial, T.UnitWire, T.UnitWireWidth, 0f, 0f,
                T.UnitDoubleSided ? CullMode.Off : CullMode.Back);
            SetMaterial(worldMaterial, T.WorldWire, T.WorldWireWidth, T.WorldFadeStart, T.WorldFadeEnd,
                CullMode.Back);
        }

        static void SetMaterial(Material m, Color wire, float width, float fadeStart, float fadeEnd, CullMode cull)
        {
            if (m == null) return;
            // The cull mode is passed to the shader as a float property, using the CullMode enum
            // values Off 0, Front 1 and Back 2.
            m.SetFloat(CullId, (float)cull);
            m.SetColor(WireColorId, wire);
            m.SetColor(FillColorId, T.WireFill);
            m.SetFloat(WireWidthId, width);
            m.SetFloat(FadeStartId, fadeStart);
            m.SetFloat(FadeEndId, fadeEnd);
        }

        /// <summary>
        /// The target can also be created by Render, so calling Bind is not needed before rendering
        /// starts.
        /// </summary>
        public void Bind(RawImage target)
        {
            // The image is kept so EnsureTarget can point it at each new target it creates.
            image = target;
            EnsureTarget();
        }

        /// <summary>
        /// One entry per renderer. SubMeshes is the number of submesh draws Render issues for that
        /// renderer.
        /// </summary>
        struct Item
        {
            public Renderer Renderer;
            public int SubMeshes;
            /// <summary>Descends from a Unit.</summary>
            public bool Unit;
        }

        /// <summary>Collects the renderers to draw; run again when one of them is destroyed.</summary>
        void Gather()
        {
            // Clearing first means a re-gather drops destroyed renderers and picks up new ones in
            // a single pass.
            items.Clear();

            // Lower LODs would be drawn on top of LOD0. Keep LOD0 only.
            var drop = new HashSet<Renderer>();
            var groups = UnityEngine.Object.FindObjectsOfType<LODGroup>();
            for (int g = 0; g < groups.Length; g++)
            {
                var lods = groups[g].GetLODs();
                // Starting at index 1 leaves every LOD0 renderer off the drop set.
                for (int l = 1; l < lods.Length; l++)
                    foreach (var r in lods[l].renderers)
                        if (r != null) drop.Add(r);
            }

            // FindObjectsOfType skips inactive objects. A renderer component can still be
            // disabled, which the next check catches.
            var all = UnityEngine.Object.FindObjectsOfType<Renderer>();
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (drop.Contains(r)) continue;
                // The UI layer and layer 22 are both excluded.
                if (r.gameObject.layer == UiLayer || r.gameObject.layer == 22) continue; // UI / minimap rig
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue; // shadow dummies
                var mesh = MeshOf(r);
                if (mesh == null || mesh.subMeshCount == 0) continue;
                if (IsTransparent(r)) continue;
                // Render draws anything under a Unit component with the unit material, and
                // everything else with the world material.
                bool unit = r.GetComponentInParent<Unit>() != null;
                // Render makes one draw per submesh, capped by whichever is smaller. For example,
                // three materials on a two-submesh mesh give two draws, and one material on a
                // three-submesh mesh draws only submesh 0.
                int subs = Mathf.Min(r.sharedMaterials.Length, mesh.subMeshCount);
                if (subs > 0) items.Add(new Item { Renderer = r, SubMeshes = subs, Unit = unit });
            }
        }

        /// <summary>The sharable mesh - skinned or static.</summary>
        static Mesh MeshOf(Renderer r)
        {
            // Only skinned and mesh renderers yield a mesh. Every other renderer type returns null
            // and Gather skips it.
            if (r is SkinnedMeshRenderer s) return s.sharedMesh;
            if (r is MeshRenderer) { var f = r.GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
            return null;
        }

        /// <summary>True when no slot holds an opaque material.</summary>
        static bool IsTransparent(Renderer r)
        {
            // A render queue below 2500 counts as opaque in Unity's queue ranges. One such slot is
            // enough to keep the renderer. For example, queues of 3000 and 2000 keep it, while
            // only 3000 or only null slots drop it.
            var mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return true; // nothing shows it - leave it out
            foreach (var m in mats)
                if (m != null && m.renderQueue < 2500) return false;
            return true;
        }

        /// <summary>The MSAA target, recreated only when the size or sample count changes.</summary>
        void EnsureTarget()
        {
            // Mathf.Max keeps both sizes at least 1, so a zero-sized screen still yields a valid
            // texture.
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            int aa = Mathf.ClosestPowerOfTwo(Mathf.Clamp(T.Msaa, 1, 8));
            // When size and sample count are unchanged, the method returns early, so calling it
            // every frame does not reallocate.
            if (rt != null && rt.width == w && rt.height == h && rt.antiAliasing == aa) return;

            // The old texture is released and destroyed before it is replaced, so each resize
            // frees its GPU memory.
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            // The 24-bit depth buffer lets nearer surfaces hide the lines behind them.
            rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = "RoguelikeRecapWire",
                antiAliasing = aa
            };
            rt.Create();
            if (image != null) image.texture = rt;
        }

        /// <summary>
        /// Returns 0 once the camera is destroyed. ApplyBand passes this value to both materials as
        /// _DepthFar.
        /// </summary>
        public float DepthFar => cam != null ? cam.farClipPlane : 0f;

        public void Render()
        {
            // After Dispose the buffer is null, so Render does nothing from then on.
            if (cam == null || buffer == null) return;
            // Checking the target each frame makes it follow screen resizes.
            EnsureTarget();

            // A destroyed renderer means the scene changed - gather again.
            for (int i = 0; i < items.Count; i++)
                if (items[i].Renderer == null) { Gather(); break; }

            // The buffer is reused every frame, so clearing drops the previous frame's commands
            // before new ones are recorded.
            buffer.Clear();
            buffer.SetRenderTarget(rt);
            buffer.ClearRenderTarget(true, true, T.ClearColor);

            // Match the game camera's projection so what we wireframe lines up with
            // what the player saw. FOV is overridable.
            float aspect = (float)rt.width / rt.height;
            var proj = Matrix4x4.Perspective(T.FovOverride > 0f ? T.FovOverride : cam.fieldOfView,
                                             aspect, cam.nearClipPlane, cam.farClipPlane);
            buffer.SetViewProjectionMatrices(cam.worldToCameraMatrix, proj);
            // The projection is multiplied on the left so a world point goes through the view
            // first and then the projection. The result is the same view-projection the draws
            // below use.
            buffer.SetGlobalMatrix(ScreenVPId, proj * cam.worldToCameraMatrix);

            // World first, units after. "Units" means a Unit component ancestor.
            ApplyBand(worldMaterial, false);
            ApplyBand(unitMaterial, true);
            // Pass 0 draws world items and pass 1 draws units, so units are always drawn last into
            // the shared target.
            for (int pass = 0; pass < 2; pass++)
            {
                bool wantUnit = pass == 1;
                var mat = wantUnit ? unitMaterial : worldMaterial;
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Unit != wantUnit) continue;
                    for (int s = 0; s < items[i].SubMeshes; s++)
                        buffer.DrawRenderer(items[i].Renderer, mat, s, 0);
                }
            }
            // The buffer runs immediately instead of being attached to a camera. This lets it draw
            // even while SceneHidden has silenced every live camera.
            Graphics.ExecuteCommandBuffer(buffer);
        }

        /// <summary>Points a material's hollow band at the current rect and sets
        /// the override, normal and depth fill parameters.</summary>
        void ApplyBand(Material m, bool units)
        {
            if (m == null) return;
            // Both sides must be positive for the band to count. The default zero Rect turns it
            // off.
            bool band = BandRect.width > 0f && BandRect.height > 0f;
            // The band is packed as min and max corners. For example, Rect(100, 50, 200, 80)
            // becomes (100, 50, 300, 130), and no band becomes the zero vector.
            m.SetVector(BandRectId, band
                ? new Vector4(BandRect.xMin, BandRect.yMin, BandRect.xMax, BandRect.yMax)
                : Vector4.zero);
            // With the default tuning, both materials get the override whenever a band is set.
            m.SetFloat(OverrideOnId, band && T.WireOverrideOn && (!units || T.WireOverrideUnits) ? 1f : 0f);
            m.SetColor(OverrideWireId, T.OverrideWire);
            m.SetFloat(OverrideWidthId, T.OverrideWireWidth);
            m.SetColor(OverrideFillId, T.OverrideFill);
            // The normal and depth fills go only to the world material, and only when a band is
            // set and their switch is on. Both switches default to false, so both strengths start
            // at 0.
            m.SetFloat(NormalStrengthId, band && !units && T.NormalFillOn ? T.NormalFillStrength : 0f);
            m.SetFloat(DepthStrengthId, band && !units && T.DepthFogOn ? T.DepthFillStrength : 0f);
            m.SetColor(DepthColorId, T.DepthFarColor);
            m.SetFloat(DepthFarId, DepthFar);
        }

        // ---- Hiding the live scene -------------------------------------------
        // Every on-screen camera is saved and fully silenced: no culling mask,
        // no clearing, post-processing off.

        /// <summary>True while the live scene is silenced and the wire view stands in for it.</summary>
        public bool SceneHidden
        {
            get => sceneHidden;
            set
            {
                // Assigning the current value does nothing. This keeps HideScene and ShowScene
                // strictly alternating.
                if (value == sceneHidden) return;
                sceneHidden = value;
                if (value) HideScene(); else ShowScene();
            }
        }

        void HideScene()
        {
            // The list is cleared because ShowScene has already restored everything it held.
            hidden.Clear();
            // Camera.allCameras lists the enabled cameras, so a disabled camera is neither saved
            // nor changed.
            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                var c = cams[i];
                // Cameras that render into a texture are skipped and keep drawing as before.
                if (c == null || c.targetTexture != null) continue; // renders off-screen
                var post = c.GetComponent<PostProcessLayer>();
                hidden.Add(new HiddenCamera
                {
                    Camera = c,
                    CullingMask = c.cullingMask,
                    ClearFlags = c.clearFlags,
                    Post = post != null && post.enabled ? post : null
                });
                // A culling mask of 0 draws no layers. Nothing clear flags leave the screen buffer
                // untouched, so the camera stays enabled but puts nothing on screen.
                c.cullingMask = 0;
                c.clearFlags = CameraClearFlags.Nothing;
                if (post != null) post.enabled = false;
            }
        }

        void ShowScene()
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                var h = hidden[i];
                // Cameras destroyed since hiding are skipped. Their saved state is dropped when
                // the list is cleared.
                if (h.Camera == null) continue;
                h.Camera.cullingMask = h.CullingMask;
                h.Camera.clearFlags = h.ClearFlags;
                // Only a post layer that HideScene found enabled is turned back on.
                if (h.Post != null) h.Post.enabled = true;
            }
            hidden.Clear();
        }

        public void Dispose()
        {
            // Cameras are restored first, so disposing while the scene is hidden still brings the
            // live view back.
            SceneHidden = false;
            if (image != null) image.texture = null;
            if (buffer != null) buffer.Release();
            buffer = null;
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            rt = null;
            // Only the two copies made in Create are destroyed. The shared wireframe material
            // stays untouched.
            if (unitMaterial != null) UnityEngine.Object.Destroy(unitMaterial);
            if (worldMaterial != null) UnityEngine.Object.Destroy(worldMaterial);
            unitMaterial = worldMaterial = null;
            items.Clear();
        }
    }
}
