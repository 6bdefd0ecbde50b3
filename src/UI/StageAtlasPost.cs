/*
 * Attaches a blit pass that uses the outline-atlas material to a stage page's camera, and feeds
 * that material the page layout. Attach marks the pass installed only when AttachTo returned one.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Renders the page's tile outlines and tints into the camera's target.
    public class StageAtlasPost : CameraBlitPost
    {
        private static readonly int TilePitchId = Shader.PropertyToID("_TilePitch");
        private static readonly int TileCountId = Shader.PropertyToID("_TileCount");
        private static readonly int TileAId = Shader.PropertyToID("_TileA");
        private static readonly int TileStrokeId = Shader.PropertyToID("_TileStroke");
        private static readonly int TileTintId = Shader.PropertyToID("_TileTint");

        public static StageAtlasPost Attach(Camera camera)
        {
            StageAtlasPost post = AttachTo<StageAtlasPost>(camera,
                CardAssets.RtOutlineAtlasMaterial, "Rig stage post", "_RigStageTmp");
            if (post != null) post.Installed = true;
            return post;
        }

        /// <summary>
        /// Copies the grid pitch, tile size, cell counts and per-cell rows onto the material, and
        /// does nothing if no material is set. Unity fixes a material array's length at its first
        /// set, so the rows must keep the same length.
        /// </summary>
        public void Push(Vector4 pitch, Vector4 count, Vector4[] a, Vector4[] stroke, Vector4[] tint)
        {
            if (material == null) return;
            material.SetVector(TilePitchId, pitch);
            material.SetVector(TileCountId, count);
            material.SetVectorArray(TileAId, a);
            material.SetVectorArray(TileStrokeId, stroke);
            material.SetVectorArray(TileTintId, tint);
        }
    }
}
