/*
 * Blends a tint colour over a camera's rendered image by an amount, using a material attached
 * through AttachTo. Apply clamps Amount to 0..1, pushes it and Tint to the material, and sets
 * Installed only while Amount is above zero. Update calls Apply whenever either field differs from
 * what was last pushed, so callers only set the fields.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    public class RtTintPost : CameraBlitPost
    {
        public float Amount;
        public Color Tint = Color.black;

        public static RtTintPost Attach(Camera camera)
        {
            var post = AttachTo<RtTintPost>(camera,
                CardAssets.RtTintMaterial, "MFD RtTint", "_MfdRtTintTmp");
            if (post != null)
            {
                post.Apply();
            }
            return post;
        }

        public void Apply()
        {
            if (material == null)
            {
                return;
            }
            material.SetFloat(AmountId, Mathf.Clamp01(Amount));
            material.SetColor(TintColorId, Tint);
            pushedAmount = Amount;
            pushedTint = Tint;
            Installed = Amount > 0f;
        }

        /// <summary>
        /// Turns an active outline stroke off during base.AddBuffer and back on afterward, leaving
        /// its final state as it was.
        /// </summary>
        protected override void AddBuffer() 
        {
            var outline = cam.GetComponent<CardOutlinePost>();
            bool outlineActive = outline != null && outline.Stroke;
            if (outlineActive)
            {
                outline.Stroke = false;
            }
            base.AddBuffer();
            if (outlineActive)
            {
                outline.Stroke = true;
            }
        }

        private static readonly int AmountId = Shader.PropertyToID("_Amount");
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");

        /// <summary>
        /// Last values sent to the material; Update compares against them so the material is
        /// written only on change.
        /// </summary>
        private float pushedAmount = -1f;
        private Color pushedTint;

        private void Update()
        {
            if (Amount != pushedAmount || Tint != pushedTint)
            {
                Apply();
            }
        }
    }
}
