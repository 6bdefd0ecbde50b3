/*
 * Draws a horizontal colour ramp with four local-X stops across the rectangle's full height;
 * nothing is drawn left of the first stop or right of the last. SetStops stores the stops and
 * rebuilds the mesh only when a value changed, and OnPopulateMesh turns them into three tinted
 * quads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Four-stop horizontal gradient quad, drawn between the first and the last stop.
    /// </summary>
    public class GradientBar : MaskableGraphic
    {
        private readonly float[] xs = new float[4];
        private readonly Color[] colors = new Color[4];

        public float StopX(int i) { return xs[i]; }
        public Color StopColor(int i) { return colors[i]; }

        public void SetStops(float x0, Color c0, float x1, Color c1, float x2, Color c2, float x3, Color c3)
        {
            // Unchanged stops return early so repeated calls each frame do not rebuild the mesh.
            if (xs[0] == x0 && xs[1] == x1 && xs[2] == x2 && xs[3] == x3 &&
                colors[0] == c0 && colors[1] == c1 && colors[2] == c2 && colors[3] == c3)
                return;
            xs[0] = x0; xs[1] = x1; xs[2] = x2; xs[3] = x3;
            colors[0] = c0; colors[1] = c1; colors[2] = c2; colors[3] = c3;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            for (int i = 0; i < 4; i++)
            {
                // Each stop's colour is multiplied by the graphic's own colour, so the Graphic
                // colour tints the whole bar.
                Color32 c = colors[i] * color;
                vh.AddVert(new Vector3(xs[i], r.yMin), c, Vector2.zero);
                vh.AddVert(new Vector3(xs[i], r.yMax), c, Vector2.zero);
            }
            for (int i = 0; i < 3; i++)
            {
                int b = i * 2;
                // Vertices alternate bottom and top per stop (stop i is 2i and 2i+1), so these two
                // triangles fill the quad between stop i and stop i+1.
                vh.AddTriangle(b, b + 1, b + 3);
                vh.AddTriangle(b, b + 3, b + 2);
            }
        }
    }
}
