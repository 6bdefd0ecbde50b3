using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Camera tint post-process using CardAssets.RtTintMaterial. A copy of the camera
    /// target lets the same blit both sample and write the frame buffer.
    /// </summary>
    public class RtTintPost : MonoBehaviour
    {
        private const CameraEvent Event = CameraEvent.BeforeForwardAlpha;

        /// <summary>0 = off, 1 = full Tint.</summary>
        public float Amount;
        /// <summary>The tint Amount pushes toward. Change it, then call Apply().</summary>
        public Color Tint = Color.black;

        private Material material;
        private CommandBuffer buffer;
        private Camera cam;
        private float pushedAmount = -1f;
        private Color pushedTint;

        /// <summary>Attach an activated pass to the camera (null when it can't run: no
        /// camera or no tint material).</summary>
        public static RtTintPost Attach(Camera camera)
        {
            if (camera == null || CardAssets.RtTintMaterial == null) return null;
            var post = camera.gameObject.AddComponent<RtTintPost>();
            post.cam = camera;
            // Material is a per-instance copy so overlapping passes can't clobber each
            // other's Tint through the shared asset.
            post.material = new Material(CardAssets.RtTintMaterial);
            post.Install();
            post.Apply();
            return post;
        }

        /// <summary>Push Amount/Tint into the material.</summary>
        public void Apply()
        {
            if (material == null) return;
            material.SetFloat("_Amount", Mathf.Clamp01(Amount));
            material.SetColor("_TintColor", Tint);
            pushedAmount = Amount;
            pushedTint = Tint;
        }

        private void Install()
        {
            buffer = new CommandBuffer { name = "MFD RtTint" };
            int tmp = Shader.PropertyToID("_MfdRtTintTmp");
            buffer.GetTemporaryRT(tmp, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            buffer.Blit(BuiltinRenderTextureType.CameraTarget, tmp);
            buffer.Blit(tmp, BuiltinRenderTextureType.CameraTarget, material);
            buffer.ReleaseTemporaryRT(tmp);
            cam.AddCommandBuffer(Event, buffer);
        }

        // Push only on change.
        private void Update()
        {
            if (Amount != pushedAmount || Tint != pushedTint) Apply();
        }

        private void OnDestroy()
        {
            if (cam != null && buffer != null) cam.RemoveCommandBuffer(Event, buffer);
            if (buffer != null) buffer.Release();
            buffer = null;
            if (material != null) Object.Destroy(material);
            material = null;
        }
    }
}
