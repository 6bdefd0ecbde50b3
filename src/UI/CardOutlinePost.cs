/*
 * Configures a camera post pass that draws an outline stroke and an animated flame on cards, then
 * redraws chosen renderers with a punch material on top. Attach installs the pass with the outline
 * material and pushes the current settings. Callers change the public fields, and Update pushes
 * them to the material only when Dirty reports a change or the flame is lit. SetPunch and AddPunch
 * register the extra draws, and Record appends them after the base blit commands.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;

namespace RoguelikeMode.Roguelike.UI
{
    // Camera blit post process drawing the card outline stroke and flame.
    [RequireComponent(typeof(Camera))]
    public class CardOutlinePost : CameraBlitPost
    {
        private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
        private static readonly int RadiusPxId = Shader.PropertyToID("_RadiusPx");
        private static readonly int FlameId = Shader.PropertyToID("_Flame");
        private static readonly int FlameHeightPxId = Shader.PropertyToID("_FlameHeightPx");
        private static readonly int FlameTimeId = Shader.PropertyToID("_FlameTime");
        private static readonly int FlameColorId = Shader.PropertyToID("_FlameColor");
        private static readonly int FlameDownId = Shader.PropertyToID("_FlameDown");
        /// <summary>
        /// A constant pushed on every Apply.
        /// </summary>
        private const float FlameDown = -1f;

        public Color StrokeColor;
        public float RadiusPx;
        public float Flame;
        public float FlameHeightPx;
        public Color FlameColor;
        // Punch renderer is redrawn with the punch material after the blit.
        private Renderer punchRenderer;
        private Material punchMaterial;
        // Extra punch draws with their own sub-mesh indices.
        private readonly List<Punch> extraPunches = new List<Punch>();
        private struct Punch { public Renderer Renderer; public Material Material; public int SubMesh; }
        private float flameTime;

        // Last pushed values; Update pushes to this material only when something actually moves.
        private float pushedRadius = -1f, pushedFlame = -1f, pushedFlameHeight = -1f;
        private Color pushedColor, pushedFlameColor;

        /// Attach to camera
        public static CardOutlinePost Attach(Camera camera)
        {
            var post = AttachTo<CardOutlinePost>(camera, CardAssets.RtOutlineMaterial, "Card outline",
                "_CardOutlineTmp");
            if (post == null) return null;
            // Marks the pass as installed and pushes the initial settings right away, so the first
            // frame draws with them.
            post.Installed = true;
            post.Apply();
            return post;
        }

        public void Apply()
        {
            if (material == null) return;
            material.SetColor(OutlineColorId, StrokeColor);
            material.SetFloat(RadiusPxId, RadiusPx);
            material.SetFloat(FlameId, Flame);
            material.SetFloat(FlameHeightPxId, FlameHeightPx);
            material.SetFloat(FlameTimeId, flameTime);
            material.SetColor(FlameColorId, FlameColor);
            material.SetFloat(FlameDownId, FlameDown);
            pushedColor = StrokeColor;
            pushedRadius = RadiusPx;
            pushedFlame = Flame;
            pushedFlameHeight = FlameHeightPx;
            pushedFlameColor = FlameColor;
        }

        // Flame wobbles every frame while lit; otherwise only a real change re-pushes.
        private bool Dirty()
            => (Flame > 0f)
                || StrokeColor != pushedColor || RadiusPx != pushedRadius || Flame != pushedFlame
                || FlameHeightPx != pushedFlameHeight || FlameColor != pushedFlameColor;

        /// Cutout renderer redrawn with the punch material after the outline pass (item views punch the art window here).
        public void SetPunch(Renderer renderer, Material punch)
        {
            punchRenderer = renderer;
            punchMaterial = punch;
            // Commands are re-recorded immediately if the buffer already exists, so the new punch
            // takes effect.
            if (buffer != null) Record();
        }

        /// Extend the cutout for another renderer/material/sub-mesh.
        public void AddPunch(Renderer renderer, Material punch, int subMesh)
        {
            if (renderer == null || punch == null) return;
            extraPunches.Add(new Punch { Renderer = renderer, Material = punch, SubMesh = subMesh });
            if (buffer != null) Record();
        }

        protected override void Record()
        {
            base.Record();
            bool hasMain = punchRenderer != null && punchMaterial != null;
            if (!hasMain && extraPunches.Count == 0) return;
            // Punch draws go straight onto the camera target after the base blit.
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            if (hasMain)
            {
                MeshFilter mf = punchRenderer.GetComponent<MeshFilter>();
                // Every sub-mesh of the main renderer is drawn with the punch material; a missing
                // mesh counts as one sub-mesh.
                int subMeshes = mf != null && mf.sharedMesh != null ? Mathf.Max(1, mf.sharedMesh.subMeshCount) : 1;
                for (int sm = 0; sm < subMeshes; sm++) buffer.DrawRenderer(punchRenderer, punchMaterial, sm, 0);
            }
            foreach (Punch extra in extraPunches)
                if (extra.Renderer != null && extra.Material != null)
                    buffer.DrawRenderer(extra.Renderer, extra.Material, extra.SubMesh, 0);
        }

        /// Edge stroke on/off/read.
        public bool Stroke { get => Installed; set => Installed = value; }

        // Flame time always advances; shader push only while lit or changed.
        private void Update()
        {
            // Advances on unscaled time, so the flame keeps moving while the game is paused.
            flameTime += Time.unscaledDeltaTime;
            if (Dirty()) Apply();
        }

    }
}
