/* Stand-in for the engine: meshes and renderers. A mesh holds its vertex data and works out its
 * bounds from its vertices; a renderer's bounds are its mesh's (or sprite's) bounds carried into
 * the world. Nothing is drawn. */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subMeshes) all.AddRange(s); return all.ToArray(); }
            // Setting triangles here neither recalculates the bounds nor checks that each index
            // refers to an existing vertex, unlike Unity, which does both.
            set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); }
        }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public int subMeshCount => subMeshes.Count;
        /// <summary>
        /// This stub always reports true, unlike Unity, where a mesh imported without read/write
        /// access is not readable.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }

        /// <summary>
        /// Every sub-mesh reports triangles here, whatever was set, unlike Unity, which keeps a
        /// topology per sub-mesh.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void Clear() { verts = new Vector3[0]; subMeshes.Clear(); subMeshes.Add(new int[0]); bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /* The pieces' vertices (through their matrices) and triangles, in one sub-mesh or one each. */
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>();
            var tris = new List<int[]>();
            foreach (var c in combine)
            {
                int offset = v.Count;
                foreach (var p in c.mesh.verts) v.Add(useMatrices ? c.transform.MultiplyPoint3x4(p) : p);
                tris.Add(Array.ConvertAll(c.mesh.GetTriangles(c.subMeshIndex), i => i + offset));
            }
            Clear();
            vertices = v.ToArray();
            subMeshes.Clear();
            if (mergeSubMeshes) { var all = new List<int>(); tris.ForEach(all.AddRange); subMeshes.Add(all.ToArray()); }
            else subMeshes.AddRange(tris);
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// In this stub, visible means enabled and active in the hierarchy, unlike Unity, where
        /// isVisible is true only while some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool isPartOfStaticBatch => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        /* Reading materials gives the renderer its own copies of the shared ones. */
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && !instanced.Contains(mats[i])) instanced.Add(mats[i] = new Material(mats[i]));
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }
        [NonSerialized] readonly HashSet<Material> instanced = new HashSet<Material>();
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }

        protected virtual Bounds LocalBounds => default;
        /* The local bounds' corners carried into the world. */
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = local.extents;
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
        /* The pose is the rest pose: the shared mesh's vertices and triangles. */
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        protected override Bounds LocalBounds => sprite != null ? sprite.bounds : default;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        /// <summary>
        /// This stub always returns no levels and has no way to set them, unlike Unity, which
        /// returns the group's configured LODs.
        /// </summary>
        public LOD[] GetLODs() => new LOD[0];
        public void ForceLOD(int index) { }
    }
}
