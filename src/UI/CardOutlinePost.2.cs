/*
 * Attaches a camera command buffer that copies the camera's image to a temporary texture and draws
 * it back through a private copy of the bundle's outline material. Attach adds the component,
 * Install records the buffer and Apply pushes the public fields as shader properties. Update
 * re-pushes them whenever they change, and on every frame while Flame is positive. Stroke removes
 * or re-adds the buffer, and OnDestroy removes the buffer and destroys the material copy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    // Full-screen outline for cards: a command buffer on the camera blits a copy of the current
    // image and runs the RtOutline material over it.
    [RequireComponent(typeof(Camera))]
    public class CardOutlinePost : MonoBehaviour
    {
        /// <summary>
        /// Runs after forward opaque drawing and before forward transparents; Install, Stroke and
        /// OnDestroy all use this same event, so add and remove always match.
        /// </summary>
        private const CameraEvent Event = CameraEvent.BeforeForwardAlpha;

        public float Flame;
        public Color Color = new Color(0.03f, 0.03f, 0.05f, 1f);
        public float RadiusPx = 8f;
        public float FlameHeightPx = 105f;
        public Color FlameColor = Color.white;
        public float FlameDown = -1f;

        private Material material;
        private CommandBuffer buffer;
        private Camera cam;
        private float flameTime;

        // The values last pushed to the material; only differing values re-push.
        private float pushedRadius = -1f;
        private float pushedFlame = -1f;
        private float pushedFlameHeight = -1f;
        private Color pushedColor;
        private Color pushedFlameColor;
        private float pushedFlameDown;
        private bool stroking = true;

        public static CardOutlinePost Attach(Camera camera)
        {
            if (camera == null) return null;
            Material sourceMaterial = CardAssets.RtOutlineMaterial;
            if (sourceMaterial == null) return null; // no FX in this bundle

            CardOutlinePost post = camera.gameObject.AddComponent<CardOutlinePost>();
            // A copy, so setting properties here never changes the bundle's shared material;
            // OnDestroy destroys this copy.
            post.material = new Material(sourceMaterial);
            // The material must be assigned before Install, because the second blit records this
            // field when the buffer is built.
            post.Install(camera);
            post.Apply();
            return post;
        }

        // Re-push the current parameters to the material.
        public void Apply()
        {
            if (material == null) return;
            material.SetColor("_OutlineColor", Color);
            material.SetFloat("_RadiusPx", RadiusPx);
            material.SetFloat("_Flame", Flame);
            material.SetFloat("_FlameHeightPx", FlameHeightPx);
            material.SetFloat("_FlameTime", flameTime);
            material.SetColor("_FlameColor", FlameColor);
            material.SetFloat("_FlameDown", FlameDown);
            pushedColor = Color;
            pushedRadius = RadiusPx;
            pushedFlame = Flame;
            pushedFlameHeight = FlameHeightPx;
            pushedFlameColor = FlameColor;
            pushedFlameDown = FlameDown;
        }

        private bool Dirty()
        {
            // A positive Flame forces a push every frame, since _FlameTime advances with unscaled
            // time and would otherwise stay at its last pushed value.
            return Flame > 0f ||
                Color != pushedColor || RadiusPx != pushedRadius ||
                Flame != pushedFlame || FlameHeightPx != pushedFlameHeight ||
                FlameColor != pushedFlameColor || FlameDown != pushedFlameDown;
        }

        private void Install(Camera camera)
        {
            cam = camera;
            int tmp = Shader.PropertyToID("_CardOutlineTmp");
            buffer = new CommandBuffer { name = "Card outline" };
            // Width and height of -1 size the temporary texture to the camera's pixel size; it is
            // released at the end of the same buffer.
            buffer.GetTemporaryRT(tmp, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            buffer.Blit(BuiltinRenderTextureType.CameraTarget, tmp);
            buffer.Blit(tmp, BuiltinRenderTextureType.CameraTarget, material);
            buffer.ReleaseTemporaryRT(tmp);
            cam.AddCommandBuffer(Event, buffer);
        }

        // Temporarily detach the whole-screen stroke.
        public bool Stroke
        {
            get { return stroking; }
            set
            {
                // No-op when the value is unchanged or Install has not run, so the buffer is never
                // added or removed twice.
                if (stroking == value || cam == null || buffer == null) return;
                stroking = value;
                if (value) cam.AddCommandBuffer(Event, buffer);
                else cam.RemoveCommandBuffer(Event, buffer);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the flame moving even when Time.timeScale is zero.
            flameTime += Time.unscaledDeltaTime;
            if (Dirty()) Apply();
        }

        private void OnDestroy()
        {
            if (cam != null && buffer != null) cam.RemoveCommandBuffer(Event, buffer);
            if (buffer != null)
            {
                buffer.Release();
                buffer = null;
            }
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
        }
    }
}
