/*
 * Rebuilds a UI graphic's mesh so it fades toward the left and right edges of a plot rect.
 * ModifyMesh maps local x to plot x through a linear map and turns the ramp ends into four cut
 * positions in local x. It clips every triangle into the left-ramp, plateau and right-ramp slabs,
 * then scales each vertex's alpha by Frame.Factor. Anything outside the plot is dropped. After
 * Edge changes, Refresh must be called to rebuild the mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Side fade for lines drawn inside a plot. The generated mesh is clipped at
    /// the plot's edges and at the ends of the fade ramps, and vertex alpha is
    /// scaled by the fade factor; material and shader state are left untouched.
    /// </summary>
    public sealed class RecapEdgeClip : BaseMeshEffect
    {
        /// <summary>
        /// Scratch buffers shared by every instance; ModifyMesh clears each one before use.
        /// </summary>
        static readonly List<UIVertex> stream = new List<UIVertex>();
        static readonly List<UIVertex> output = new List<UIVertex>();
        static readonly List<UIVertex> polyA = new List<UIVertex>(8);
        static readonly List<UIVertex> polyB = new List<UIVertex>(8);
        /// <summary>
        /// Slab boundaries in the graphic's local x, in nondecreasing order.
        /// </summary>
        static readonly float[] cuts = new float[4];

        public sealed class Frame
        {
            public RectTransform Plot;
            public float Width, Left, Right;
            /// <summary>
            /// With Width 100, Left 10 and Right 20, x=5 gives 0.5, x=90 gives 0.5 and x=50 gives
            /// 1; a ramp of 0.0001 or less is ignored.
            /// </summary>
            public float Factor(float x)
            {
                var m = 1f;
                if (Left > 0.0001f) m = Mathf.Min(m, x / Left);
                if (Right > 0.0001f) m = Mathf.Min(m, (Width - x) / Right);
                return Mathf.Clamp01(m);
            }
            /// <summary>
            /// With Left at zero, Factor(-5) is 1, so this forces zero outside the plot.
            /// </summary>
            public float FactorAt(float x) => x < 0f || x > Width ? 0f : Factor(x);
        }

        public Frame Edge;

        /// <summary>
        /// Needed after Edge or its fields change, since ModifyMesh runs only when the vertices are
        /// dirty.
        /// </summary>
        public void Refresh()
        {
            if (graphic != null) graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || Edge == null || Edge.Plot == null) return;
            // m*x + b maps a local x to the plot's x, measured from its left edge.
            var o = Edge.Plot.InverseTransformPoint(transform.TransformPoint(Vector3.zero));
            var m = Edge.Plot.InverseTransformPoint(transform.TransformPoint(Vector3.right)).x - o.x;
            // A mirrored or degenerate scale leaves the mesh unfaded.
            if (m < 0.000001f) return;
            var b = o.x - Edge.Plot.rect.xMin;
            var ew = Edge.Width;

            // Partition u = m*x+b (u=0 is the plot's left edge) into the left ramp,
            // the plateau and the right ramp.
            cuts[0] = (0f - b) / m;
            // When the ramps overlap, cuts 1 and 2 both sit where the ramps meet: with Width 100,
            // Left 70 and Right 50, that is u=100*70/120 and the plateau is empty.
            var lc = Mathf.Min(Edge.Left, ew);
            var rc = Mathf.Max(ew - Edge.Right, lc);
            if (Edge.Left + Edge.Right > ew) lc = rc = ew * Edge.Left / (Edge.Left + Edge.Right);
            cuts[1] = (lc - b) / m;
            cuts[2] = (rc - b) / m;
            cuts[3] = (ew - b) / m;

            stream.Clear();
            vh.GetUIVertexStream(stream);
            output.Clear();
            // The stream is a flat triangle list, three vertices per triangle.
            for (int t = 0; t + 2 < stream.Count; t += 3)
            {
                for (int seg = 0; seg < 3; seg++)
                {
                    float lo = cuts[seg], hi = cuts[seg + 1];
                    // Empty slabs are skipped so they add no zero-width slivers.
                    if (hi - lo < 0.0001f) continue;
                    polyA.Clear();
                    polyA.Add(stream[t]); polyA.Add(stream[t + 1]); polyA.Add(stream[t + 2]);
                    // Clipping keeps x at or above lo, then at or below hi, so the result lands
                    // back in polyA as a convex polygon that the loop below fans into triangles.
                    Clip(polyA, polyB, lo, true);
                    Clip(polyB, polyA, hi, false);
                    for (int i = 1; i + 1 < polyA.Count; i++)
                    {
                        output.Add(Faded(polyA[0], m, b));
                        output.Add(Faded(polyA[i], m, b));
                        output.Add(Faded(polyA[i + 1], m, b));
                    }
                }
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }

        UIVertex Faded(UIVertex v, float a, float b)
        {
            // a is the m from ModifyMesh, so the factor is taken in plot x.
            var f = Edge.Factor(a * v.position.x + b);
            var c = v.color;
            // An alpha of 200 with factor 0.25 becomes 50.
            c.a = (byte)Mathf.RoundToInt(c.a * f);
            v.color = c;
            return v;
        }

        static void Clip(List<UIVertex> src, List<UIVertex> dst, float edge, bool keepAbove)
        {
            dst.Clear();
            int n = src.Count;
            for (int i = 0; i < n; i++)
            {
                var pt = src[i]; var pr = src[(i + n - 1) % n];
                // Points exactly on the edge count as inside.
                bool cIn = keepAbove ? pt.position.x >= edge : pt.position.x <= edge;
                bool pIn = keepAbove ? pr.position.x >= edge : pr.position.x <= edge;
                // Adds the crossing point whenever an edge of the polygon crosses the cut line.
                if (cIn != pIn) dst.Add(Cross(pr, pt, edge));
                if (cIn) dst.Add(pt);
            }
        }

        static UIVertex Cross(UIVertex p, UIVertex q, float edge)
        {
            float dx = q.position.x - p.position.x;
            // A vertical polygon edge cannot cross the cut line, so t falls back to 0 instead of
            // dividing by zero.
            float t = Mathf.Abs(dx) > 0.000001f ? (edge - p.position.x) / dx : 0f;
            var v = new UIVertex
            {
                position = Vector3.Lerp(p.position, q.position, t),
                normal = Vector3.Lerp(p.normal, q.normal, t),
                tangent = Vector4.Lerp(p.tangent, q.tangent, t),
                color = Color32.Lerp(p.color, q.color, t),
                uv0 = Vector4.Lerp(p.uv0, q.uv0, t),
                uv1 = Vector4.Lerp(p.uv1, q.uv1, t),
                uv2 = Vector4.Lerp(p.uv2, q.uv2, t),
                uv3 = Vector4.Lerp(p.uv3, q.uv3, t)
            };
            v.position.x = edge;   // exact cut despite rounding in the interpolation
            return v;
        }
    }
}
