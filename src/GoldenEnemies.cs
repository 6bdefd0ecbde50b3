/*
 * Swaps the team-colour materials of marked enemies for one of four shared modifier materials, and
 * binds rest-pose data to skinned renderers for the two built from the gold preset. Each Apply
 * method goes through Gild, which records the unit's own TeamColor components in slots before
 * reapplying the team colour; MaterialFor then answers from that map. Materials are built lazily
 * on first use, and rest poses are cached per mesh or per renderer. TurnGaming and Tick keep the
 * animated looks moving, BeginLayout prunes entries for destroyed objects, and Reset releases
 * every compute buffer and material.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;

namespace RoguelikeMode.Roguelike
    {
    // Enemy modifiers, four of them: Golden, Metal, Shocking and Gaming.
    // Each one gets its own material, worn instead of the team colours.
    public static class GoldenEnemies
    {
        /// <summary>
        /// Bounds on the posed-to-rest edge ratio; a renderer whose ratio falls outside them gets
        /// no rest-pose binding.
        /// </summary>
        private const float MinRestScale = 0.01f;
        private const float MaxRestScale = 100f;
        private const string StrobeName = "Assets/Materials/UnlitGlow.mat";

        /// <summary>
        /// Scratch property block, created on first use in BindRestPose and cleared after each
        /// renderer.
        /// </summary>
        private static MaterialPropertyBlock block;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        /// <summary>
        /// The two gold-preset modifiers take a settings getter, so the current look is re-read
        /// every time the material is built or restyled.
        /// </summary>
        private static readonly Gilding golden = new Gilding("golden", "Golden", () => EnemyModifierLook.Gold);
        private static readonly Gilding metal = new Gilding("metal", "Metal", () => EnemyModifierLook.Metal);

        /// <summary>
        /// The plain-material modifiers copy the bundle material at StrobeName and style it through
        /// this callback, which runs at creation and again on each ApplyLook.
        /// </summary>
        private static readonly Gilding shocking = new Gilding("shocking", "Shocking", StrobeName, m =>
        {
            m.SetColor(ColorId, EnemyModifierLook.Current.ShockColor);
            m.SetFloat(IntensityId, EnemyModifierLook.Current.ShockIntensity);
        });

        // The glow again, with the hue cycled round the wheel over time.
        private static readonly Gilding gaming = new Gilding("gaming", "Gaming", StrobeName, m =>
        {
            EnemyModifierLook look = EnemyModifierLook.Current;
            // Time.time times the hue speed is wrapped into 0..1. With a speed of 0.25 at time 5,
            // that is Repeat(1.25, 1) = 0.25, a quarter of the way round the wheel.
            m.SetColor(ColorId, Color.HSVToRGB(
                Mathf.Repeat(Time.time * look.GamingHueSpeed, 1f),
                look.GamingSaturation,
                look.GamingValue));
            m.SetFloat(IntensityId, look.GamingIntensity);
        });

        private static readonly Gilding[] gildings = { golden, metal, shocking, gaming };

        /// <summary>
        /// Starts at -1 so the first TurnGaming call always runs, since Time.frameCount is never
        /// negative.
        /// </summary>
        private static int gamingFrame = -1;

        /// <summary>
        /// One entry per TeamColor component of a gilded unit, naming the modifier it wears. An
        /// empty map means no modifier is active.
        /// </summary>
        private static readonly Dictionary<TeamColor, Gilding> slots = new Dictionary<TeamColor, Gilding>();
        private const int RestScaleSamples = 512;

        private static readonly int RestPosId = Shader.PropertyToID("_RestPos");
        private static readonly int RestScaleId = Shader.PropertyToID("_RestScale");

        /// <summary>
        /// Readable meshes are cached per shared Mesh, so every renderer using that mesh shares one
        /// buffer. Baked poses are kept per renderer instead.
        /// </summary>
        private static readonly Dictionary<Mesh, RestPose> restPoses = new Dictionary<Mesh, RestPose>();
        private static readonly Dictionary<SkinnedMeshRenderer, RestPose> spawnPoses = new Dictionary<SkinnedMeshRenderer, RestPose>();

        internal static Material MaterialFor(TeamColor teamColor)
        {
            Gilding gilding;
            // A null return means no modifier applies to this component, including a null
            // component and the case where nothing has been gilded yet.
            return slots.Count == 0 || teamColor == null || !slots.TryGetValue(teamColor, out gilding)
                ? null
                : gilding.Mat;
        }

        // Drops the entries whose objects have been destroyed.
        public static void BeginLayout()
        {
            // Null keys (destroyed team colours) can't be removed inside a foreach - removing
            // from the dictionary while it's enumerating throws on the next .MoveNext.
            List<TeamColor> stale = null;
            // The loop only collects keys; removal happens afterwards, in the second loop.
            foreach (TeamColor teamColor in slots.Keys)
            {
                if (teamColor == null)
                {
                    (stale ?? (stale = new List<TeamColor>())).Add(teamColor);
                }
            }
            if (stale != null)
            {
                foreach (TeamColor teamColor in stale)
                {
                    slots.Remove(teamColor);
                }
            }

            // Dead-renderer rest poses hold GPU buffers: release them here, where the owning
            // renderer is gone.
            List<SkinnedMeshRenderer> stalePoses = null;
            // Only spawnPoses is pruned here. restPoses is keyed by Mesh and is released only in
            // Reset.
            foreach (KeyValuePair<SkinnedMeshRenderer, RestPose> pair in spawnPoses)
            {
                if (pair.Key == null)
                {
                    if (pair.Value != null && pair.Value.Buffer != null)
                    {
                        pair.Value.Buffer.Release();
                    }
                    (stalePoses ?? (stalePoses = new List<SkinnedMeshRenderer>())).Add(pair.Key);
                }
            }
            if (stalePoses != null)
            {
                foreach (SkinnedMeshRenderer smr in stalePoses)
                {
                    spawnPoses.Remove(smr);
                }
            }
        }

        public static void Apply(Unit unit, Team team)
        {
            Gild(unit, team, golden);
        }

        public static void ApplyMetal(Unit unit, Team team)
        {
            Gild(unit, team, metal);
        }

        public static void ApplyShocking(Unit unit, Team team)
        {
            Gild(unit, team, shocking);
        }

        public static void ApplyGaming(Unit unit, Team team)
        {
            Gild(unit, team, gaming);
        }

        // One pass per frame no matter how many gaming enemies are out there: they all
        // share the one material.
        internal static void TurnGaming()
        {
            // Every gaming enemy shares one material, so restyling it more than once per frame
            // would only repeat the same work.
            if (gamingFrame == Time.frameCount)
            {
                return;
            }
            gamingFrame = Time.frameCount;
            gaming.ApplyLook();
        }

        private static void Gild(Unit unit, Team team, Gilding gilding)
        {
            if (unit == null)
            {
                return;
            }
            // Reading Mat builds the material on first use. A null result means the asset is
            // missing, and the unit keeps its ordinary colours.
            Material material = gilding.Mat;
            if (material == null)
            {
                return;
            }

            foreach (TeamColor teamColor in unit.GetComponentsInChildren<TeamColor>())
            {
                // GetComponentsInChildren also reaches components of other units nested under this
                // one. Only components whose nearest Unit is this unit are marked.
                if (teamColor == null || teamColor.GetComponentInParent<Unit>() != unit)
                {
                    continue;
                }
                // The slot is recorded before SetTeamColor runs, so anything that consults
                // MaterialFor during that call already sees the modifier.
                slots[teamColor] = gilding;
                teamColor.SetTeamColor(team);
            }

            // Gold is only ever set for gilding built with a settings getter, so the shocking and
            // gaming modifiers stop here. Without compute shader support, the ComputeBuffer the
            // rest pose needs is never created.
            if (gilding.Gold == null || !SystemInfo.supportsComputeShaders)
            {
                return;
            }

            foreach (SkinnedMeshRenderer smr in unit.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (smr == null || smr.GetComponentInParent<Unit>() != unit)
                {
                    continue;
                }
                // Skips renderers that did not end up wearing the modifier material after
                // SetTeamColor.
                if (!Wears(smr, material))
                {
                    continue;
                }
                BindRestPose(smr);
            }
        }

        private static bool Wears(Renderer renderer, Material mat)
        {
            foreach (Material shared in renderer.sharedMaterials)
            {
                if (shared == mat)
                {
                    return true;
                }
            }
            return false;
        }

        private static void BindRestPose(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr.sharedMesh;
            if (mesh == null)
            {
                return;
            }

            // A readable mesh gives its true rest vertices. An unreadable one is baked from the
            // renderer's pose at gilding time, which then stands in as the rest pose.
            RestPose rest = mesh.isReadable ? RestPoseOf(mesh) : SpawnPoseOf(smr);
            float worldPerRestUnit = rest != null ? WorldPerRestUnit(smr, rest) : 0f;
            // The negated range test also rejects NaN. If the sampled edges measure 2.0 in total
            // when posed and 1.0 at rest, the scale is 2.0, which passes.
            if (rest == null || !(worldPerRestUnit >= MinRestScale && worldPerRestUnit <= MaxRestScale))
            {
                return;
            }

            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            // Reading the renderer's current block first keeps any values already set on it, and
            // only the two rest-pose properties are added.
            smr.GetPropertyBlock(block);
            block.SetBuffer(RestPosId, rest.Buffer);
            block.SetFloat(RestScaleId, worldPerRestUnit);
            smr.SetPropertyBlock(block);

            // The block copies its values at call time, so one instance serves every
            // renderer.
            block.Clear();
        }

        private static RestPose RestPoseOf(Mesh mesh)
        {
            RestPose rest;
            if (restPoses.TryGetValue(mesh, out rest))
            {
                return rest;
            }

            try
            {
                rest = FromVertices(mesh.vertices, mesh.triangles, mesh.vertexCount);
            }
            catch (Exception exception)
            {
                Log.Debug(string.Concat("Golden enemies: no bind pose for ", mesh.name, " (", exception.Message, ")"));
                rest = null;
            }

            // A failed build is cached as null as well, so a bad mesh is not retried until Reset.
            restPoses[mesh] = rest;
            return rest;
        }

        // An unreadable mesh can't be read directly, so the renderer's pose is baked
        // instead, once per renderer.
        private static RestPose SpawnPoseOf(SkinnedMeshRenderer smr)
        {
            RestPose rest;
            if (spawnPoses.TryGetValue(smr, out rest))
            {
                return rest;
            }

            Mesh baked = new Mesh();
            try
            {
                smr.BakeMesh(baked);
                // FromVertices rejects the bake unless its vertex count equals the shared mesh's,
                // so buffer indices line up one-to-one with the mesh's vertices.
                rest = FromVertices(baked.vertices, baked.triangles, smr.sharedMesh.vertexCount);
            }
            catch (Exception exception)
            {
                Log.Debug(string.Concat("Golden enemies: could not bake ", smr.name, " (", exception.Message, ")"));
                rest = null;
            }
            finally
            {
                // The temporary mesh is destroyed whether or not baking succeeded.
                UnityEngine.Object.Destroy(baked);
            }

            spawnPoses[smr] = rest;
            return rest;
        }

        private static RestPose FromVertices(Vector3[] verts, int[] tris, int vertexCount)
        {
            // Rejects empty or mismatched vertex data, fewer than one triangle, and any NaN or
            // infinite coordinate, so the buffer and edge indices are never built from broken
            // data.
            if (verts == null
                || verts.Length == 0
                || verts.Length != vertexCount
                || tris == null
                || tris.Length < 3
                || !AllFinite(verts))
            {
                return null;
            }

            RestPose rest = new RestPose();
            SampleEdges(verts, tris, rest);
            // Each element takes 12 bytes, the three floats of a Vector3, which matches the layout
            // of verts passed to SetData.
            rest.Buffer = new ComputeBuffer(verts.Length, 12);
            rest.Buffer.SetData(verts);
            return rest;
        }

        private static bool AllFinite(Vector3[] verts)
        {
            foreach (Vector3 v in verts)
            {
                if (float.IsNaN(v.x + v.y + v.z) || float.IsInfinity(v.x + v.y + v.z))
                {
                    return false;
                }
            }
            return true;
        }

        private static void SampleEdges(Vector3[] verts, int[] tris, RestPose rest)
        {
            int triCount = tris.Length / 3;
            // Caps the sample at roughly 512 triangles. With 2000 triangles the stride is 2000 /
            // 512 = 3, so about 667 triangles and 2001 edges are taken; below 512 triangles, every
            // triangle is used.
            int stride = Math.Max(1, triCount / RestScaleSamples);
            List<int> edgeA = new List<int>();
            List<int> edgeB = new List<int>();
            float sum = 0f;
            for (int t = 0; t < triCount; t += stride)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t * 3 + k];
                    // Pairs each corner with the next one, wrapping from the third corner back to
                    // the first, which gives the triangle's three edges. Shared edges are counted
                    // once for each triangle that contains them.
                    int b = tris[t * 3 + (k + 1) % 3];
                    edgeA.Add(a);
                    edgeB.Add(b);
                    sum += Vector3.Distance(verts[a], verts[b]);
                }
            }
            rest.EdgeA = edgeA.ToArray();
            rest.EdgeB = edgeB.ToArray();
            rest.RestEdgeSum = sum;
        }

        // The sampled edges' posed length over their rest length.
        private static float WorldPerRestUnit(SkinnedMeshRenderer smr, RestPose rest)
        {
            // A zero rest sum would divide by zero; returning 0 makes BindRestPose skip the
            // renderer.
            if (rest.RestEdgeSum <= 0f)
            {
                return 0f;
            }

            Mesh posed = new Mesh();
            try
            {
                // Bakes the current skinned pose so the same sampled edges can be measured in the
                // posed shape.
                smr.BakeMesh(posed);
                Vector3[] verts = posed.vertices;
                float sum = 0f;
                for (int i = 0; i < rest.EdgeA.Length; i++)
                {
                    int a = rest.EdgeA[i];
                    int b = rest.EdgeB[i];
                    // An index beyond the baked vertex count yields 0, which fails the scale range
                    // check.
                    if (a >= verts.Length || b >= verts.Length)
                    {
                        return 0f;
                    }
                    sum += Vector3.Distance(verts[a], verts[b]);
                }
                return sum / rest.RestEdgeSum;
            }
            catch (Exception exception)
            {
                Log.Debug(string.Concat("Golden enemies: could not measure ", smr.name, " (", exception.Message, ")"));
                return 0f;
            }
            finally
            {
                UnityEngine.Object.Destroy(posed);
            }
        }

        public static void Tick(float dt)
        {
            // Skipped entirely while no unit is gilded. Only the gold-preset materials are ticked
            // here; the gaming material is driven by TurnGaming.
            if (slots.Count == 0)
            {
                return;
            }
            if (golden.Gold != null)
            {
                golden.Gold.Tick(dt);
            }
            if (metal.Gold != null)
            {
                metal.Gold.Tick(dt);
            }
        }

        // Back to the original TABS materials, ready for the next round.
        public static void Reset()
        {
            // Buffers are released before the caches are cleared, since clearing drops the only
            // references to them.
            slots.Clear();
            foreach (RestPose rest in restPoses.Values)
            {
                if (rest != null && rest.Buffer != null)
                {
                    rest.Buffer.Release();
                }
            }
            restPoses.Clear();
            foreach (RestPose rest in spawnPoses.Values)
            {
                if (rest != null && rest.Buffer != null)
                {
                    rest.Buffer.Release();
                }
            }
            spawnPoses.Clear();
            // Destroys each built material so the next Mat access builds a fresh one. The missing
            // flag survives this, so a material found absent stays skipped.
            foreach (Gilding gilding in gildings)
            {
                gilding.Reset();
            }
        }

        // One enemy modifier: a material the renderers wear instead of their team colours.
        private sealed class Gilding
        {
            public readonly string Id;
            private readonly string name;
            private readonly Func<GoldMaterial.Settings> settings;

            // Path of the plain material in the bundle, driven through its own params.
            private readonly string plainPath;
            private readonly Action<Material> style;

            private bool missing;
            public GoldMaterial Gold;
            private Material plain;

            public Gilding(string id, string name, Func<GoldMaterial.Settings> settings)
            {
                Id = id;
                this.name = name;
                this.settings = settings;
            }

            public Gilding(string id, string name, string plainPath, Action<Material> style)
            {
                Id = id;
                this.name = name;
                this.plainPath = plainPath;
                this.style = style;
            }

            /// <summary>
            /// The constructor used decides the path: a non-null plainPath copies and styles a
            /// bundle material, otherwise a GoldMaterial is built from the crown preset with the
            /// current settings.
            /// </summary>
            public Material Mat
            {
                get
                {
                    if (plainPath != null)
                    {
                        if (plain == null && !missing)
                        {
                            Material original = CardAssets.MaterialAt(plainPath);
                            if (original == null)
                            {
                                Missing();
                            }
                            else
                            {
                                // Styling a copy leaves the bundle's own material untouched.
                                plain = new Material(original) { name = "RL_" + name };
                                style(plain);
                            }
                        }
                        return plain;
                    }
                    if (Gold == null && !missing)
                    {
                        Gold = GoldMaterial.FromPreset(GoldMaterial.CrownPreset, settings());
                        if (Gold == null)
                        {
                            Missing();
                        }
                    }
                    return Gold == null ? null : Gold.Mat;
                }
            }

            private void Missing()
            {
                // Set once so that later Mat reads neither retry the load nor repeat the warning.
                missing = true;
                Log.Warn(name + " enemies: their material is missing from the bundle; they keep their team colours.");
            }

            /// <summary>
            /// Only the material that was actually built is restyled, and a modifier that was never
            /// used does nothing here.
            /// </summary>
            public void ApplyLook()
            {
                if (Gold != null)
                {
                    Gold.Apply(settings());
                }
                if (plain != null)
                {
                    style(plain);
                }
            }

            public void Reset()
            {
                if (Gold != null)
                {
                    Gold.Destroy();
                }
                Gold = null;

                if (plain != null)
                {
                    UnityEngine.Object.Destroy(plain);
                }
                plain = null;
            }
        }

        private sealed class RestPose
        {
            /// <summary>
            /// Holds the vertex positions bound to the shader as the rest-position buffer. EdgeA
            /// and EdgeB are parallel index arrays into it, and RestEdgeSum is their total rest
            /// length.
            /// </summary>
            public ComputeBuffer Buffer;
            public int[] EdgeA;
            public int[] EdgeB;
            public float RestEdgeSum;
        }
    }
}
