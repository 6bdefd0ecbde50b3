/*
 * Draws the animated card-face pattern into a small shared texture, one per preview render-texture
 * size, instead of each card drawing it live. Claim uses the first claimant's face geometry to
 * compute the pixel box the face covers in the preview texture. It then builds an entry holding a
 * texture of that box, a pattern driver and a composite material, and later claims with the same
 * texture size share that entry through a reference count. BeginShow and EndShow count visible
 * users, and a hidden renderer object redraws every shown entry each frame. Release destroys an
 * entry's resources when its last claim goes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public static class FacePattern
    {
        /// <summary>
        /// Refs counts Claim calls and Shown counts BeginShow calls. An entry is redrawn only while
        /// Shown is above zero, and it is destroyed when Refs reaches zero.
        /// </summary>
        public class Entry
        {
            public long Key;
            public int Refs;
            public int Shown;
            public RenderTexture Rt;
            public Material Composite;
            public LowPolyMaterial Driver;
            public string Path;
            public Vector2 QuadPx;
            public Vector2 UvScale;
            public Vector2 UvOffset;
            public Vector2 BoxMin;
            public Vector2Int Pixels;

            /// <summary>
            /// Frame of the last draw, so Draw runs at most once per frame for each entry.
            /// </summary>
            internal int DrawnFrame = -1;
        }

        private static readonly int PatternTexId = Shader.PropertyToID("_PatternTex");
        private static readonly int BoxMinId = Shader.PropertyToID("_BoxMin");
        private static readonly int BoxSizeId = Shader.PropertyToID("_BoxSize");

        private static readonly List<Entry> entries = new List<Entry>();
        private static FacePatternRenderer renderer;

        /// <summary>
        /// Cached by Eligible; Claim recomputes it on every call.
        /// </summary>
        private static bool eligible;
        private static bool eligibleKnown;
        private static bool warnedSwap;

        /// <summary>
        /// True only when all three card materials are loaded.
        /// </summary>
        public static bool Supported
        {
            get
            {
                return CardAssets.AlphaPunchMaterial != null
                    && CardAssets.CardCompositeMaterial != null
                    && CardAssets.RtOutlineMaterial != null;
            }
        }

        public static bool Eligible()
        {
            if (!eligibleKnown)
            {
                Recompute();
            }
            return eligible;
        }

        /// <summary>
        /// Sets eligibleKnown before any check, so an early return still caches false.
        /// </summary>
        private static void Recompute()
        {
            eligibleKnown = true;
            eligible = false;

            if (!Supported)
            {
                return;
            }

            LowPolyTheme.Style style = LowPolyTheme.CardStyle();
            if (style == null || !style.On || style.Settings == null || string.IsNullOrEmpty(style.MaterialPath))
            {
                return;
            }

            eligible = style.Settings.CursorStrength <= 0f && style.Settings.RevealSpeed <= 0f;
        }

        /// <summary>
        /// Returns null when the rig, its camera or texture, the face, the card materials or the
        /// source material is missing, or when Build rejects the face geometry. A non-null entry
        /// must later be passed to Release.
        /// </summary>
        public static Entry Claim(PreviewRig rig, MeshRenderer face, Bounds meshBounds, int uAxis, int vAxis, Vector2 quadPx)
        {
            if (rig == null || rig.Camera == null || rig.Rt == null || face == null)
            {
                return null;
            }
            if (!Supported)
            {
                return null;
            }
            Material source = LowPolyTheme.CardMaterial();
            if (source == null)
            {
                return null;
            }
            Recompute();

            // Entries are keyed only by texture size, so equal-size rigs share one entry and the
            // first claimant's geometry: 512x256 gives (512 << 32) | 256. The uint cast keeps the
            // height from sign-extending into the width bits.
            long key = ((long)rig.Rt.width << 32) | (uint)rig.Rt.height;
            Entry entry = Find(key);
            if (entry == null)
            {
                entry = Build(key, rig, face, meshBounds, uAxis, vAxis, quadPx, source);
                if (entry == null)
                {
                    return null;
                }
                entries.Add(entry);
                // The renderer object is created once, together with the first entry.
                EnsureRenderer();
            }
            entry.Refs++;
            return entry;
        }

        public static void BeginShow(Entry entry)
        {
            if (entry == null)
            {
                return;
            }
            entry.Shown++;
            // Draws at once on the first show, so the texture has content before the next
            // per-frame redraw.
            if (entry.Shown == 1)
            {
                Draw(entry);
            }
        }

        public static void EndShow(Entry entry)
        {
            if (entry != null && entry.Shown > 0)
            {
                entry.Shown--;
            }
        }

        public static void Release(Entry entry)
        {
            if (entry == null)
            {
                return;
            }
            entry.Refs--;
            if (entry.Refs > 0)
            {
                return;
            }
            entries.Remove(entry);
            Destroy(entry);
        }

        private static Entry Find(long key)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Key == key)
                {
                    return entries[i];
                }
            }
            return null;
        }

        private static Entry Build(long key, PreviewRig rig, MeshRenderer face, Bounds b, int u, int v, Vector2 quadPx, Material source)
        {
            // u and v are two distinct axis indices from 0, 1 and 2, so n is the remaining one: u
            // 0 and v 1 give n 2.
            int n = 3 - u - v;
            Transform t = face.transform;
            Vector3 camPos = rig.Camera.transform.position;
            int w = rig.Rt.width;
            int h = rig.Rt.height;
            float aspect = (float)w / h;
            // A fixed tangent scales the projection; the camera's own projection settings aren't
            // read.
            float tan = Mathf.Tan(0.21816616f);

            // Projects a world point to 0..1 viewport coordinates of the rig texture as seen from
            // a camera looking along +z with no rotation. Depth is floored so the division never
            // hits zero.
            Vector2 Viewport(Vector3 world)
            {
                float depth = Mathf.Max(0.0001f, world.z - camPos.z);
                return new Vector2(
                    0.5f + (world.x - camPos.x) / (2f * depth * tan * aspect),
                    0.5f + (world.y - camPos.y) / (2f * depth * tan));
            }

            // Builds a local point at fractions su and sv across the bounds on the u and v axes,
            // at coordinate nCoord on axis n.
            Vector3 Local(float su, float sv, float nCoord)
            {
                Vector3 p = Vector3.zero;
                p[u] = b.min[u] + b.size[u] * su;
                p[v] = b.min[v] + b.size[v] * sv;
                p[n] = nCoord;
                return p;
            }

            // Uses whichever side of the bounds along n lies at the lower world z, which is the
            // side nearer the camera.
            float nearest = t.TransformPoint(Local(0f, 0f, b.min[n])).z <= t.TransformPoint(Local(0f, 0f, b.max[n])).z
                ? b.min[n]
                : b.max[n];

            Vector2 origin = Viewport(t.TransformPoint(Local(0f, 0f, nearest)));
            Vector2 alongU = Viewport(t.TransformPoint(Local(1f, 0f, nearest)));
            Vector2 alongV = Viewport(t.TransformPoint(Local(0f, 1f, nearest)));
            Vector2 opposite = Viewport(t.TransformPoint(Local(1f, 1f, nearest)));
            Vector2 du = alongU - origin;
            Vector2 dv = alongV - origin;

            // Accepts only faces whose u edge projects horizontally and whose v edge projects
            // vertically, both with nonzero length; anything else warns once and yields no entry.
            if (Mathf.Abs(du.y) > 0.0001f || Mathf.Abs(dv.x) > 0.0001f || Mathf.Abs(du.x) < 1e-6f || Mathf.Abs(dv.y) < 1e-6f)
            {
                if (!warnedSwap)
                {
                    warnedSwap = true;
                    Log.Warn("Face pattern: the card face does not project axis-aligned (du=" + du + " dv=" + dv + "); faces render live.");
                }
                return null;
            }

            // The face rectangle is the viewport bounding box of the four projected corners.
            Vector2 rectMin = Vector2.Min(Vector2.Min(origin, alongU), Vector2.Min(alongV, opposite));
            Vector2 rectMax = Vector2.Max(Vector2.Max(origin, alongU), Vector2.Max(alongV, opposite));
            Vector2 rect = rectMax - rectMin;
            if (rect.x <= 0f || rect.y <= 0f)
            {
                return null;
            }

            // Snaps outward to whole pixels, clamped to the texture and at least one pixel wide.
            // Example with w 512: rect x 0.1..0.6 gives px 51 and pxMax ceil(307.2) = 308, so 257
            // px.
            Vector2Int px = new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt(rectMin.x * w), 0, w - 1),
                Mathf.Clamp(Mathf.FloorToInt(rectMin.y * h), 0, h - 1));
            Vector2Int pxMax = new Vector2Int(
                Mathf.Clamp(Mathf.CeilToInt(rectMax.x * w), px.x + 1, w),
                Mathf.Clamp(Mathf.CeilToInt(rectMax.y * h), px.y + 1, h));
            Vector2Int size = pxMax - px;

            // The snapped box is slightly larger than the face rect, so scale and offset map quad
            // coordinates back to face-relative UVs. Continuing the example, 257/512 over 0.5
            // gives scale 1.0039, and offset is (51/512 - 0.1) / 0.5 = -0.00078.
            Vector2 snapMin = new Vector2((float)px.x / w, (float)px.y / h);
            Vector2 snapSize = new Vector2((float)size.x / w, (float)size.y / h);
            Vector2 scale = new Vector2(snapSize.x / rect.x, snapSize.y / rect.y);
            Vector2 offset = new Vector2((snapMin.x - rectMin.x) / rect.x, (snapMin.y - rectMin.y) / rect.y);

            // When a projected axis runs negative, that UV axis is mirrored: the scale is negated
            // and the offset becomes 1 - offset, so quad coordinate 0 samples the far end.
            bool flipU = du.x < 0f;
            bool flipV = dv.y < 0f;
            Vector2 uvScale = new Vector2(flipU ? -scale.x : scale.x, flipV ? -scale.y : scale.y);
            Vector2 uvOffset = new Vector2(flipU ? 1f - offset.x : offset.x, flipV ? 1f - offset.y : offset.y);

            // The texture holds only the snapped box, not the whole preview.
            RenderTexture rt = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            rt.name = "FacePattern_" + w + "x" + h;
            rt.antiAliasing = 1;
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();

            LowPolyTheme.Style style = LowPolyTheme.CardStyle();
            LowPolyMaterial driver = new LowPolyMaterial(source);
            driver.ConfigureForBlit();
            driver.Apply(style.Settings);

            // The composite receives the pattern texture and where its box lies in the preview, in
            // 0..1 units.
            Material composite = new Material(CardAssets.CardCompositeMaterial);
            composite.name = "CardComposite_" + w + "x" + h;
            composite.SetTexture(PatternTexId, rt);
            composite.SetVector(BoxMinId, new Vector4(snapMin.x, snapMin.y, 0f, 0f));
            composite.SetVector(BoxSizeId, new Vector4(snapSize.x, snapSize.y, 0f, 0f));

            Log.Debug("Face pattern " + w + "x" + h + ": face " + rectMin + ".." + rectMax
                + " box " + px + ".." + pxMax + " (" + size.x + "x" + size.y + " px) flipU=" + flipU
                + " flipV=" + flipV + " quad " + quadPx);

            return new Entry
            {
                Key = key,
                Rt = rt,
                Composite = composite,
                Driver = driver,
                Path = style.MaterialPath,
                QuadPx = quadPx,
                UvScale = uvScale,
                UvOffset = uvOffset,
                BoxMin = snapMin,
                Pixels = size,
            };
        }

        /// <summary>
        /// Frees the driver, the composite material and the texture, and nulls each field, so a
        /// later Draw on this entry returns early.
        /// </summary>
        private static void Destroy(Entry entry)
        {
            if (entry.Driver != null)
            {
                entry.Driver.Destroy();
                entry.Driver = null;
            }
            if (entry.Composite != null)
            {
                Object.Destroy(entry.Composite);
                entry.Composite = null;
            }
            if (entry.Rt != null)
            {
                entry.Rt.Release();
                Object.Destroy(entry.Rt);
                entry.Rt = null;
            }
        }

        /// <summary>
        /// A hidden object kept across scene loads, whose Update redraws every shown entry each
        /// frame.
        /// </summary>
        private static void EnsureRenderer()
        {
            if (renderer != null)
            {
                return;
            }
            GameObject go = new GameObject("RoguelikeFacePattern");
            go.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(go);
            renderer = go.AddComponent<FacePatternRenderer>();
        }

        internal static void RenderAll()
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Shown > 0)
                {
                    Draw(entries[i]);
                }
            }
        }

        internal static void Draw(Entry entry)
        {
            if (entry.Rt == null || entry.Driver == null || entry.Driver.Mat == null)
            {
                return;
            }
            // BeginShow and the per-frame redraw can both reach the same entry in one frame; the
            // second call returns here.
            if (entry.DrawnFrame == Time.frameCount)
            {
                return;
            }
            entry.DrawnFrame = Time.frameCount;

            // The active render target is restored even if the draw throws.
            RenderTexture saved = RenderTexture.active;
            try
            {
                // Creates the texture again when it no longer reports being created.
                if (!entry.Rt.IsCreated())
                {
                    entry.Rt.Create();
                }
                // The driver is ticked with the fixed far cursor, not with a pointer position.
                entry.Driver.Tick(entry.QuadPx, LowPolyMaterial.FarCursor);
                DrawQuad(entry);
            }
            finally
            {
                RenderTexture.active = saved;
            }
        }

        private static void DrawQuad(Entry entry)
        {
            RenderTexture.active = entry.Rt;
            // If the driver material can't set its first pass, nothing is drawn and the texture
            // keeps its previous contents.
            if (!entry.Driver.Mat.SetPass(0))
            {
                return;
            }
            GL.PushMatrix();
            // Orthographic 0..1 coordinates make the quad fill the whole texture.
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            Corner(entry, 0f, 0f);
            Corner(entry, 1f, 0f);
            Corner(entry, 1f, 1f);
            Corner(entry, 0f, 1f);
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Quad corner (x, y), each 0 or 1, samples the pattern at x * UvScale + UvOffset on each
        /// axis.
        /// </summary>
        private static void Corner(Entry entry, float x, float y)
        {
            GL.TexCoord2(x * entry.UvScale.x + entry.UvOffset.x, y * entry.UvScale.y + entry.UvOffset.y);
            GL.Vertex3(x, y, 0f);
        }
    }

    public class FacePatternRenderer : MonoBehaviour
    {
        private void Update()
        {
            FacePattern.RenderAll();
        }
    }
}
