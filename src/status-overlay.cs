/*
 * Draws a coloured tint or additive glow over every part of each enemy that carries a status
 * overlay. Each StatusOverlay gathers its unit's renderers, LOD membership and same-mesh
 * instancing groups once, then works out a pulsing, fading strength every frame. StatusOverlayPass
 * hooks camera pre-cull, rebuilds one shared command buffer for each game camera that sees the
 * overlays' layers, and attaches that buffer to the camera. Gathering is lazy: it happens in the
 * pre-cull whenever an overlay's NeedsGather flag is set, so the pass always runs on current part
 * lists. When no overlays are live, the buffer is removed from every camera it was added to.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike {
    // A glowing status tint on an enemy (Burning, Poisoned, Blessed, ...).
    // Every tinted unit draws an extra copy of each of its parts. The
    // overlay submits these draws itself, through a command buffer on each
    // game camera that sees the unit's layers.

    // One unit's overlay. Attached to the unit by the modifier that owns
    // the effect. It fades out and removes itself once the unit dies or is
    // gone.
    public sealed class StatusOverlay : MonoBehaviour {
        /// <summary>
        /// Registry the pass iterates; entries are added in OnEnable and removed in OnDisable, so
        /// destroying an overlay also drops it from rendering.
        /// </summary>
        public static readonly List<StatusOverlay> Live = new List<StatusOverlay>();

        public string ModifierId;
        public Color Color;
        public float Strength = 0.5f;
        public float RimPower = 2f;
        public float RimShare;            // tint share carried by the rim
        public float PulseSpeed;          // rad/s; 0 = steady glow
        public float PulseDepth;          // 0..1 strength swing
        public bool Additive;             // true = glow, false = tint

        /// <summary>
        /// Parallel lists indexed by part: entry i of Objects, SubMeshes, LodGroupOf, LodLevelOf
        /// and InGroup all describe Renderers[i], and Gather rebuilds them together.
        /// </summary>
        internal readonly List<Renderer> Renderers = new List<Renderer>();
        internal readonly List<GameObject> Objects = new List<GameObject>();
        internal readonly List<int> SubMeshes = new List<int>();
        internal readonly List<int> LodGroupOf = new List<int>();  // -1 = no LODGroup
        internal readonly List<int> LodLevelOf = new List<int>();
        internal readonly List<LodInfo> Lods = new List<LodInfo>();
        internal readonly List<InstanceGroup> Groups = new List<InstanceGroup>();
        internal readonly List<bool> InGroup = new List<bool>();
        internal int LayerMask;
        internal Transform Anchor;
        internal float Radius;
        /// <summary>
        /// Strength after pulse and death fade, written by Update and read by the pass as the
        /// colour's alpha; at or below 0.001 the overlay is skipped.
        /// </summary>
        internal float Current;
        internal bool NeedsGather = true;

        Unit unit;
        float phase;
        /// <summary>
        /// Negative means not fading; once the unit dies it holds the seconds left before the
        /// component destroys itself.
        /// </summary>
        float fade = -1f;

        /// <summary>
        /// Returns null for a null unit; otherwise returns the overlay FetchComponent yields,
        /// tagged with the modifier id.
        /// </summary>
        public static StatusOverlay Attach(Unit unit, string modifierId) {
            if (unit == null) return null;
            var overlay = unit.gameObject.FetchComponent<StatusOverlay>();
            overlay.ModifierId = modifierId;
            return overlay;
        }

        void OnEnable() {
            if (!Live.Contains(this)) Live.Add(this);
            StatusOverlayPass.Hook();
        }

        void OnDisable() {
            Live.Remove(this);
        }

        /// <summary>
        /// Staggers pulse phases by modifier ordinal so tagged enemies do not pulse in step;
        /// untagged ones get a random phase in 0..2π.
        /// </summary>
        void Start() {
            unit = GetComponent<Unit>();
            var tag = GetComponent<EnemyModifierTag>();
            phase = tag != null
                ? tag.Ordinal * EnemyModifierLook.Current.OverlayPhaseSpread
                  : UnityEngine.Random.value * Mathf.PI * 2f;
            NeedsGather = true;
        }

        /// <summary>
        /// Clears and rebuilds all part data; called from the pass when NeedsGather is set,
        /// including after a part's renderer has been destroyed.
        /// </summary>
        internal void Gather() {
            NeedsGather = false;
            Renderers.Clear();
            Objects.Clear();
            SubMeshes.Clear();
            LodGroupOf.Clear();
            LodLevelOf.Clear();
            Lods.Clear();
            Groups.Clear();
            InGroup.Clear();
            LayerMask = 0;

            // Maps each renderer to (index into Lods, LOD level); Lods.Count is read before the
            // matching Add, so the index lines up, and a renderer listed in several LODs keeps the
            // first one found.
            var lodOf = new Dictionary<Renderer, KeyValuePair<int, int>>();
            foreach (var group in GetComponentsInChildren<LODGroup>(true)) {
                if (group == null || !group.enabled) continue;
                var lods = group.GetLODs();
                var heights = new float[lods.Length];
                for (var l = 0; l < lods.Length; l++) {
                    heights[l] = lods[l].screenRelativeTransitionHeight;
                    if (lods[l].renderers == null) continue;
                    foreach (var r in lods[l].renderers)
                        if (r != null && !lodOf.ContainsKey(r)) lodOf[r] = new KeyValuePair<int, int>(Lods.Count, l);
                }
                Lods.Add(new LodInfo { Group = group, Heights = heights });
            }

            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
                // Renderers under a UnitEffectBase are left out, as are renderers with no mesh or
                // no material-backed submesh.
                if (renderer == null || renderer.GetComponentInParent<UnitEffectBase>() != null) continue;
                var mesh = MeshOf(renderer);
                if (mesh == null) continue;
                // Only submeshes that have a material are drawn, e.g. 3 materials on a 2-submesh
                // mesh gives 2.
                var subMeshes = Mathf.Min(renderer.sharedMaterials.Length, mesh.subMeshCount);
                if (subMeshes <= 0) continue;
                KeyValuePair<int, int> pair;
                var hasLod = lodOf.TryGetValue(renderer, out pair);
                Renderers.Add(renderer);
                Objects.Add(renderer.gameObject);
                SubMeshes.Add(subMeshes);
                LodGroupOf.Add(hasLod ? pair.Key : -1);
                LodLevelOf.Add(hasLod ? pair.Value : 0);
                // Union of the parts' layers, later matched against each camera's culling mask.
                LayerMask |= 1 << renderer.gameObject.layer;
            }

            var unitComponent = GetComponent<Unit>();
            // Falls back to the overlay's own transform when the unit has no main rig.
            Anchor = unitComponent != null && unitComponent.data != null && unitComponent.data.mainRig != null
                ? unitComponent.data.mainRig.transform : transform;
            var radius = 0f;
            foreach (var r in Renderers) {
                var b = r.bounds;
                // Farthest bounds reach from the anchor, e.g. a centre 0.5 away with extents
                // magnitude 0.8 gives 1.3, and the margin below turns that into 1.3 × 1.5 + 1 =
                // 2.95.
                radius = Mathf.Max(radius, Vector3.Distance(Anchor.position, b.center) + b.extents.magnitude);
            }
            Radius = radius * 1.5f + 1f;

            var groups = new Dictionary<Mesh, InstanceGroup>();
            for (var i = 0; i < Renderers.Count; i++) {
                InGroup.Add(false);
                var r = Renderers[i];
                // Only non-static-batched MeshRenderers join groups; skinned meshes are always
                // drawn one by one.
                if (!(r is MeshRenderer) || r.isPartOfStaticBatch) continue;
                var mesh = MeshOf(r);
                InstanceGroup group;
                if (!groups.TryGetValue(mesh, out group)) groups[mesh] = group = new InstanceGroup { Mesh = mesh, SubMeshes = SubMeshes[i] };
                else if (group.SubMeshes != SubMeshes[i]) continue;
                group.Members.Add(i);
            }
            foreach (var group in groups.Values)
                if (group.Members.Count >= 2) {
                    Groups.Add(group);
                    foreach (var i in group.Members) InGroup[i] = true;
                }
        }

        // One mesh, all its submeshes: what an instanced batch can draw.
        internal sealed class InstanceGroup {
            public Mesh Mesh;
            public int SubMeshes;
            public readonly List<int> Members = new List<int>();
        }

        internal struct LodInfo {
            public LODGroup Group;
            public float[] Heights;
            public int Active;
        }

        /// <summary>
        /// Skinned renderers use their shared mesh, mesh renderers their MeshFilter's; any other
        /// renderer type yields null and is skipped.
        /// </summary>
        static Mesh MeshOf(Renderer r) {
            var smr = r as SkinnedMeshRenderer;
            if (smr != null) return smr.sharedMesh;
            if (!(r is MeshRenderer)) return null;
            var filter = r.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        void Update() {
            // The floor of 0.01 s keeps the division below from being by zero.
            var fadeTime = Mathf.Max(EnemyModifierLook.Current.OverlayFadeSeconds, 0.01f);
            // Fading starts once, when the unit is gone, has no data or is dead; later frames only
            // count down.
            if (fade < 0f && (unit == null || unit.data == null || unit.data.Dead)) fade = fadeTime;
            var dissolve = 1f;
            if (fade >= 0f) {
                fade -= Time.deltaTime;
                if (fade <= 0f) { Destroy(this); return; }
                dissolve = Mathf.Clamp01(fade / fadeTime);
            }
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * PulseSpeed + phase);
            // pulse runs 0..1, so with Strength 0.5 and PulseDepth 0.4 the trough is 0.5 × 0.6 =
            // 0.3 and the peak 0.5, then scaled by the remaining fade fraction.
            Current = Strength * (1f - PulseDepth * (1f - pulse)) * dissolve;
        }
    }

    // Draws every live overlay into a command buffer on each game camera
    // that sees the overlays' layers.
    public static class StatusOverlayPass {
        static readonly int ColorId = Shader.PropertyToID("_RLOverlayColor");
        static readonly int RimId = Shader.PropertyToID("_RLOverlayRim");
        static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        /// <summary>
        /// Overlays are drawn after opaque geometry, before transparent objects.
        /// </summary>
        const CameraEvent Event = CameraEvent.BeforeForwardAlpha;
        /// <summary>
        /// Upper limit on matrices for a single instanced draw call.
        /// </summary>
        const int MaxInstances = 1023;
        /// <summary>
        /// Distinct from -1, which ActiveLevel returns when no LOD level is big enough and the
        /// group's parts are hidden.
        /// </summary>
        const int AllLevels = -2;

        static bool hooked;
        static bool materialsTried;
        static Material tintMaterial, glowMaterial;
        static CommandBuffer buffer;
        static int draws;
        static int instancedDraws;
        static int culled;
        static bool instancing;
        static readonly List<Camera> cameras = new List<Camera>();
        static readonly Plane[] planes = new Plane[6];
        static readonly Matrix4x4[] matrices = new Matrix4x4[MaxInstances];

        static bool Instanced {
            get { return instancing; }
        }

        internal static void Hook() {
            if (hooked) return;
            hooked = true;
            Camera.onPreCull += OnPreCull;
        }

        /// <summary>
        /// Tries to load the source material only once; if it is missing, buffer stays null and the
        /// pass never draws.
        /// </summary>
        static bool Materials() {
            if (!materialsTried) {
                materialsTried = true;
                var source = Roguelike.UI.CardAssets.MaterialAt("Assets/Materials/StatusOverlay.mat");
                if (source == null) {
                    Log.Warn("Enemy modifiers: the status overlay material is missing; "
                        + "Unstable, Flaming, Toxic, Blessed and Freezing enemies show no tint.");
                } else {
                    tintMaterial = new Material(source) { name = "RL_StatusTint" };
                    // The tint blends over the scene by alpha, while the glow (destination factor
                    // One) adds light on top.
                    tintMaterial.SetFloat(DstBlendId, (float)BlendMode.OneMinusSrcAlpha);
                    glowMaterial = new Material(source) { name = "RL_StatusGlow" };
                    glowMaterial.SetFloat(DstBlendId, (float)BlendMode.One);
                    tintMaterial.enableInstancing = true;
                    glowMaterial.enableInstancing = true;
                    // Instanced batches are used only when the platform supports instancing and
                    // both materials accept it.
                    instancing = SystemInfo.supportsInstancing && tintMaterial.enableInstancing && glowMaterial.enableInstancing;
                    buffer = new CommandBuffer { name = "Roguelike Status Overlay" };
                }
            }
            return buffer != null;
        }

        static void OnPreCull(Camera cam) {
            if (cam == null) return;
            if (StatusOverlay.Live.Count == 0) {
                // With no overlays left, the buffer is detached from every camera it was added to.
                if (cameras.Count > 0) Reset();
                return;
            }

            var mask = 0;
            foreach (var o in StatusOverlay.Live) {
                if (o == null) continue;
                // Gathering here ensures the layer mask and part lists are current before this
                // camera is judged.
                if (o.NeedsGather) o.Gather();
                mask |= o.LayerMask;
            }
            var cached = cameras.Contains(cam);
            var wanted = cam.cameraType == CameraType.Game && (cam.cullingMask & mask) != 0;
            if (!wanted) {
                // A camera that no longer sees any overlay layer loses the buffer.
                if (cached) { cam.RemoveCommandBuffer(Event, buffer); cameras.Remove(cam); }
                return;
            }
            if (!Materials()) return;

            // The single shared buffer is rebuilt in each camera's pre-cull, so its culling and
            // LOD choices match the camera about to render.
            Build(cam);
            if (!cached) {
                // Drops destroyed cameras before adding the new one.
                cameras.RemoveAll(c => c == null);
                cam.AddCommandBuffer(Event, buffer);
                cameras.Add(cam);
            }
        }

        static void Build(Camera cam) {
            buffer.Clear();
            draws = instancedDraws = culled = 0;
            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            // Perspective cameras use visible height per unit of distance, e.g. a 60° field of
            // view gives 2·tan 30° ≈ 1.155; orthographic ones use the view height in world units.
            var viewHeight = cam.orthographic
                ? 2f * cam.orthographicSize
                : 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var camPos = cam.transform.position;

            foreach (var overlay in StatusOverlay.Live) {
                if (overlay == null || overlay.Current <= 0.001f) continue;

                // Whole-overlay cull against this camera's frustum.
                if (OffScreen(overlay)) { culled++; continue; }

                for (var l = 0; l < overlay.Lods.Count; l++) {
                    // LodInfo is a struct, so the updated copy must be written back for Drawable
                    // to see this camera's level.
                    var info = overlay.Lods[l];
                    info.Active = ActiveLevel(info, cam, camPos, viewHeight);
                    overlay.Lods[l] = info;
                }

                var color = overlay.Color;
                // Colour and rim are set as globals ahead of this overlay's draws, so each
                // overlay's draws pick up its own values.
                buffer.SetGlobalColor(ColorId, new Color(color.r, color.g, color.b, overlay.Current));
                buffer.SetGlobalVector(RimId, new Vector4(overlay.RimPower, overlay.RimShare, 0f, 0f));
                var material = overlay.Additive ? glowMaterial : tintMaterial;

                for (var i = 0; i < overlay.Renderers.Count; i++) {
                    // When instancing is on, grouped parts are skipped here and drawn by DrawGroup
                    // instead.
                    if (Instanced && overlay.InGroup[i]) continue; // batched below
                    if (!Drawable(overlay, i)) continue;
                    var renderer = overlay.Renderers[i];
                    for (var s = 0; s < overlay.SubMeshes[i]; s++) {
                        buffer.DrawRenderer(renderer, material, s, 0);
                        draws++;
                    }
                }
                if (Instanced)
                    foreach (var group in overlay.Groups) DrawGroup(overlay, group, material);
            }
        }

        // A part is drawn only while its LOD level is the active one (or its
        // group shows all levels), its renderer is enabled and its object is
        // active. A destroyed renderer asks for a fresh gather.
        static bool Drawable(StatusOverlay overlay, int i) {
            // Parts outside any LODGroup (-1) skip the level check.
            var lod = overlay.LodGroupOf[i];
            if (lod >= 0) {
                var active = overlay.Lods[lod].Active;
                if (active != AllLevels && active != overlay.LodLevelOf[i]) return false;
            }
            var r = overlay.Renderers[i];
            if (r == null) { overlay.NeedsGather = true; return false; }
            return r.enabled && overlay.Objects[i].activeInHierarchy;
        }

        // Outside the camera's frustum. A sphere of the overlay's radius
        // around its anchor is the conservative stand-in for every part.
        static bool OffScreen(StatusOverlay overlay) {
            if (overlay.Anchor == null) return false;
            var center = overlay.Anchor.position;
            for (var i = 0; i < planes.Length; i++)
                if (planes[i].GetDistanceToPoint(center) < -overlay.Radius) return true;
            return false;
        }

        // Chunked by the instancing buffer size.
        static void DrawGroup(StatusOverlay overlay, StatusOverlay.InstanceGroup group, Material material) {
            var count = 0;
            foreach (var i in group.Members) {
                if (!Drawable(overlay, i)) continue;
                matrices[count++] = overlay.Renderers[i].localToWorldMatrix;
                // Full batches are sent at the 1023-matrix limit and filling restarts, e.g. 2500
                // parts go out as 1023, 1023 and 454.
                if (count == 1023) { Flush(group, material, count); count = 0; }
            }
            if (count > 0) Flush(group, material, count);
        }

        static void Flush(StatusOverlay.InstanceGroup group, Material material, int count) {
            for (var s = 0; s < group.SubMeshes; s++) {
                // One instanced call per submesh, all drawing the same matrices.
                buffer.DrawMeshInstanced(group.Mesh, s, material, 0, matrices, count);
                draws++;
                instancedDraws++;
            }
        }

        // LODGroup screen-relative height: object size over viewing distance.
        // Orthographic cameras have no distance; there the group's own size
        // in as many screen heights is what the transition heights are
        // compared against.
        static int ActiveLevel(StatusOverlay.LodInfo info, Camera cam, Vector3 camPos, float viewHeight) {
            var group = info.Group;
            if (group == null || !group.enabled) return AllLevels;
            var t = group.transform;
            var scale = t.lossyScale;
            // Scales the group's size by its largest absolute world scale axis.
            var size = group.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float relative;
            if (cam.orthographic) {
                relative = size / viewHeight;
            } else {
                var distance = Vector3.Distance(camPos, t.TransformPoint(group.localReferencePoint));
                // Example: size 2 at distance 10 with viewHeight 1.155 gives about 0.173; the
                // floor guards a camera sitting on the reference point.
                relative = size / Mathf.Max(distance * viewHeight, 0.0001f);
            }
            relative *= QualitySettings.lodBias;

            // Levels below maximumLODLevel are never chosen; the search starts there and returns
            // the first level whose transition height the object reaches, e.g. 0.173 against
            // heights 0.6, 0.3, 0.1 picks level 2.
            var coarsest = Mathf.Min(QualitySettings.maximumLODLevel, info.Heights.Length);
            for (var l = coarsest; l < info.Heights.Length; l++)
                if (relative >= info.Heights[l]) return l;
            // Smaller than every threshold: no level is active and every part in the group is
            // skipped.
            return -1;
        }

        /// <summary>
        /// Detaches the buffer from all cameras it was added to, empties it and zeroes the
        /// counters; the hook on camera pre-cull stays in place.
        /// </summary>
        public static void Reset() {
            foreach (var cam in cameras)
                if (cam != null && buffer != null) cam.RemoveCommandBuffer(Event, buffer);
            cameras.Clear();
            if (buffer != null) buffer.Clear();
            draws = instancedDraws = culled = 0;
        }
    }
}
