/*
 * Owns one atlas page for 3D card previews. Create builds an orthographic camera, a RenderTexture
 * sized to a 6x4 grid of padded cells, and an outline post pass. Take hands out cells as StageTile
 * objects, each with a world position and a UV rect. Callers call Invalidate to keep the camera on
 * for a while. LateUpdate repacks per-cell shader data when the table is dirty, and runs the
 * camera only while a tile is shown and the hold window is open. Release frees a cell, and a page
 * left with no tiles stops rendering and destroys itself after EmptyLingerSec.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // One atlas page: a 6x4 grid of tile cells rendered by a single
    // orthographic camera into a shared RenderTexture.
    public class StagePage : MonoBehaviour
    {
        /// <summary>
        /// Seconds an empty page waits before destroying itself, measured from emptySince, which
        /// Create and the last Release set.
        /// </summary>
        private const float EmptyLingerSec = 1f;
        private const float CameraBackTiles = 2f;
        private const float FarTiles = 4f;

        /// <summary>
        /// One slot per grid cell in row-major order: cell i sits at column i % 6 and row i / 6,
        /// and null marks a free cell.
        /// </summary>
        private readonly StageTile[] tiles = new StageTile[24];
        /// <summary>
        /// Per-cell shader rows rebuilt in LateUpdate from tiles: radius, stroke flag, clamped tint
        /// amount and an enable flag in w, plus the stroke and tint colors.
        /// </summary>
        private readonly Vector4[] tileA = new Vector4[24];
        private readonly Vector4[] tileStroke = new Vector4[24];
        private readonly Vector4[] tileTint = new Vector4[24];
        // The atlas renders on demand, not every frame: each invalidation
        // holds it on until renderUntil.
        private float renderUntil = -1f;
        /// <summary>
        /// Set whenever a cell is taken, freed or marked, so LateUpdate pushes the per-cell arrays
        /// at most once per frame.
        /// </summary>
        private bool tableDirty = true;
        private int tileW;
        private int tileH;
        private int msaa;
        private float worldPerPx;
        private Camera cam;
        private StageAtlasPost post;
        private float emptySince;

        public int Index { get; private set; }
        public RenderTexture Atlas { get; private set; }

        // True while this page's camera is rendering.
        public bool CameraOn => cam != null && cam.enabled;

        internal void MarkTableDirty() { tableDirty = true; }

        public int LiveTiles
        {
            get
            {
                int n = 0;
                foreach (StageTile t in tiles)
                    if (t != null) n++;
                return n;
            }
        }

        // Grid pitch in pixels: each cell keeps an 8 px gutter around its tile.
        private int PitchW => tileW + 8;
        private int PitchH => tileH + 8;

        /// <summary>
        /// If Build throws, the new object is destroyed and the exception goes on to the caller.
        /// emptySince starts now, so a page that never gets a tile is destroyed by LateUpdate after
        /// EmptyLingerSec.
        /// </summary>
        public static StagePage Create(int index, int tileW, int tileH, int msaa, float worldPerPx)
        {
            var go = new GameObject("RigStagePage_" + index);
            StagePage page = go.AddComponent<StagePage>();
            page.Index = index;
            page.tileW = tileW;
            page.tileH = tileH;
            page.msaa = Mathf.Max(1, msaa);
            page.worldPerPx = worldPerPx;
            page.emptySince = Time.unscaledTime;
            try
            {
                page.Build();
            }
            catch
            {
                // Don't leak the empty page into the scene.
                Destroy(go);
                throw;
            }
            return page;
        }

        /// <summary>
        /// Sizes and MSAA must match exactly, with aa below 1 counting as 1. World-per-pixel must
        /// fall within a relative 0.0001, so 0.01 matches anything from 0.009999 to 0.010001.
        /// </summary>
        public bool Matches(int w, int h, int aa, float wpp)
        {
            return w == tileW && h == tileH && Mathf.Max(1, aa) == msaa &&
                   Mathf.Abs(wpp - worldPerPx) <= worldPerPx * 0.0001f;
        }

        /// <summary>
        /// Each page sits 150 units further below the rig base, starting three steps down: Index 0
        /// is 450 units down and Index 1 is 600.
        /// </summary>
        private Vector3 PageCenter => PreviewRig.RigBasePosition + Vector3.down * (150f * (3 + Index));

        private void Build()
        {
            // Example: tileW 200 and tileH 300 give PitchW 208 and PitchH 308, so the atlas is
            // 1248 x 1232 px.
            int pitch = 6 * PitchW;
            int pageH = 4 * PitchH;
            float worldH = tileH * worldPerPx;

            // Pages step 150 units down on Y; warn when a page's extent
            // approaches that spacing.
            if (Mathf.Max(pitch, pageH) * worldPerPx >= 135f)
                Log.Warn("Rig stage page " + pitch + "x" + pageH + " px spans " +
                         Mathf.Max(pitch, pageH) * worldPerPx +
                         " world units, near the rig spacing " + 150f +
                         "; rigs may overlap.");

            // The camera stands two tile heights in front of the page plane, so near at 0.05 and
            // far at 6 tile heights keep rigs on that plane inside the clip range.
            transform.position = PageCenter - Vector3.forward * (worldH * CameraBackTiles);

            cam = gameObject.AddComponent<Camera>();
            cam.depth = -50f;
            cam.orthographic = true;
            // This is half the atlas height in world units, so one atlas pixel covers worldPerPx
            // world units and tiles line up with the positions Take computes.
            cam.orthographicSize = pageH * worldPerPx * 0.5f;
            cam.nearClipPlane = worldH * 0.05f;
            cam.farClipPlane = worldH * 6f;
            cam.cullingMask = 1 << 22;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.allowHDR = false;
            cam.useOcclusionCulling = false;

            Atlas = new RenderTexture(pitch, pageH, 24)
            {
                name = "RigStageAtlas_" + Index,
                antiAliasing = msaa,
            };
            Atlas.Create();
            cam.targetTexture = Atlas;
            cam.enabled = false; // LateUpdate renders it only when a tile is live

            // Lights the rigs on this page.
            gameObject.AddComponent<CardRigLighting>();

            post = StageAtlasPost.Attach(cam);
            if (post == null)
                throw new System.Exception("MFD/RtOutlineAtlas is unavailable");
        }

        // Next free cell for a new preview, or null when full.
        public StageTile Take()
        {
            for (int i = 0; i < tiles.Length; i++)
            {
                if (tiles[i] != null) continue;
                int cx = i % 6;
                int cy = i / 6;
                float pw = Atlas.width, ph = Atlas.height;
                // Each tile sits at the start of its cell; the cell origin is
                // cx*PitchW and the tile's visible box spans tile center +/- tile/2.
                var offsetPx = new Vector2(
                    cx * PitchW + tileW * 0.5f - pw * 0.5f,
                    cy * PitchH + tileH * 0.5f - ph * 0.5f);
                var basePos = PageCenter + new Vector3(offsetPx.x * worldPerPx,
                                                       offsetPx.y * worldPerPx, 0f);
                // With tileW 200 and pw 1248, column 0 is offset 0 + 100 - 624 = -524 px from the
                // page center. The UV rect covers the same tile-sized region, starting at the cell
                // origin.
                var rect = new Rect(cx * PitchW / pw, cy * PitchH / ph,
                                    tileW / pw, tileH / ph);
                StageTile tile = new StageTile(this, i, basePos, rect);
                tiles[i] = tile;
                tableDirty = true;
                return tile;
            }
            return null;
        }

        // Frees the tile's stage cell. The page stops rendering once empty,
        // then retires.
        public void Release(StageTile tile)
        {
            // Null, foreign and already-freed tiles are ignored, so a repeated Release never
            // clears a cell that a later Take gave to another tile.
            if (tile == null || tile.Page != this || tiles[tile.Index] != tile) return;
            tiles[tile.Index] = null;
            tableDirty = true;
            if (LiveTiles == 0) emptySince = Time.unscaledTime;
        }

        // Extends the render window and turns the camera on when a tile is shown.
        public void Invalidate(float holdSec)
        {
            float until = Time.unscaledTime + holdSec;
            // The window only grows, so a short hold never cuts off a longer one.
            if (until > renderUntil) renderUntil = until;
            // This only starts the camera. Turning it off is left to LateUpdate, once the window
            // ends or nothing is shown.
            if (cam != null && !cam.enabled && AnyShown()) cam.enabled = true;
        }

        private bool AnyShown()
        {
            foreach (StageTile t in tiles)
                if (t != null && !t.Suspended) return true;
            return false;
        }

        private void LateUpdate()
        {
            if (LiveTiles == 0)
            {
                if (cam != null && cam.enabled) cam.enabled = false;
                // A Take within the linger time keeps the page alive, because LiveTiles is then
                // nonzero.
                if (Time.unscaledTime - emptySince >= EmptyLingerSec)
                    Destroy(gameObject);
                return;
            }

            // Post-lost-device: recreate the atlas, draw it on the next live frames.
            if (Atlas != null && !Atlas.IsCreated())
            {
                Atlas.Create();
                // Holds the camera on for half a second so the recreated texture is drawn again.
                renderUntil = Mathf.Max(renderUntil, Time.unscaledTime + 0.5f);
                tableDirty = true;
            }

            if (tableDirty)
            {
                tableDirty = false;
                // Colors go to the shader in linear space when the project renders in linear
                // color.
                bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
                for (int i = 0; i < tiles.Length; i++)
                {
                    StageTile t = tiles[i];
                    // Suspended cells keep their old stroke and tint rows; only the zero in tileA
                    // turns them off.
                    if (t == null || t.Suspended)
                    {
                        tileA[i] = Vector4.zero; // .w = 0 keeps the shader off this cell
                    }
                    else
                    {
                        tileA[i] = new Vector4(t.RadiusPx, t.Stroke ? 1f : 0f, Mathf.Clamp01(t.TintAmount), 1f);
                        tileStroke[i] = (Vector4)(linear ? t.StrokeColor.linear : t.StrokeColor);
                        tileTint[i] = (Vector4)(linear ? t.TintColor.linear : t.TintColor);
                    }
                }
                post.Push(
                    new Vector4(PitchW, PitchH, tileW, tileH),
                    new Vector4(6f, 4f, 0f, 0f),
                    tileA, tileStroke, tileTint);
            }

            // The camera runs only while some tile is unsuspended and the window from Invalidate
            // is still open.
            bool want = AnyShown() && Time.unscaledTime <= renderUntil;
            if (cam.enabled != want) cam.enabled = want;
        }

        private void OnDestroy()
        {
            for (int i = 0; i < tiles.Length; i++) tiles[i] = null;
            if (cam != null) cam.targetTexture = null;
            if (Atlas != null)
            {
                Atlas.Release();
                Destroy(Atlas);
                Atlas = null;
            }
        }
    }
}
