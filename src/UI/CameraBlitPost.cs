/*
 * Base for full-screen camera effects. AttachTo adds the subclass to a camera, gives it its own
 * copy of the source material, and records a command buffer. The buffer copies the camera target
 * into a temporary texture and then draws it back through that material. The buffer is not
 * attached until a subclass sets Installed. OnDestroy detaches it and frees the buffer and the
 * material copy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>What the full-screen overlays have in common: a material copied per camera, and a command buffer recording where it lands.</summary>
    public abstract class CameraBlitPost : MonoBehaviour
    {
        /// <summary>
        /// BeforeForwardAlpha runs after opaque geometry and before forward transparent objects, so
        /// those objects draw over the effect.
        /// </summary>
        protected const CameraEvent Event = CameraEvent.BeforeForwardAlpha;
        protected Material material;
        protected CommandBuffer buffer;
        protected Camera cam;

        int tmpId;
        bool installed;

        /// <summary>Copies <paramref name="source"/> onto <paramref name="camera"/> and records <paramref name="bufferName"/>'s blit through it.</summary>
        protected static T AttachTo<T>(Camera camera, Material source, string bufferName, string tmpName) where T : CameraBlitPost
        {
            if (camera == null || source == null)
                return null;
            var post = camera.gameObject.AddComponent<T>();
            post.cam = camera;
            // The per-camera copy lets a subclass set material properties without touching the
            // shared source, and OnDestroy destroys only this copy.
            post.material = new Material(source);
            post.tmpId = Shader.PropertyToID(tmpName);
            post.buffer = new CommandBuffer { name = bufferName };
            post.Record();
            return post;
        }

        /// <summary>Copies the camera target into a temp texture and back through the material.</summary>
        protected virtual void Record()
        {
            buffer.Clear();
            // A width and height of -1 take the camera's pixel size.
            buffer.GetTemporaryRT(tmpId, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            // The target is copied out first so that the material pass reads from the temporary
            // texture rather than the target it writes to.
            buffer.Blit(BuiltinRenderTextureType.CameraTarget, tmpId);
            buffer.Blit(tmpId, BuiltinRenderTextureType.CameraTarget, material);
            buffer.ReleaseTemporaryRT(tmpId);
        }

        /// <summary>Whether the buffer is registered with the camera.</summary>
        protected bool Installed
        {
            get => installed;
            set
            {
                // Setting the current value again, or setting it before AttachTo has supplied a
                // camera and buffer, changes nothing. The flag changes only when the buffer is
                // actually added or removed.
                if (installed == value || cam == null || buffer == null)
                    return;
                installed = value;
                if (value)
                    AddBuffer();
                else
                    cam.RemoveCommandBuffer(Event, buffer);
            }
        }

        /// <inheritdoc cref="Installed"/>
        protected virtual void AddBuffer()
            => cam.AddCommandBuffer(Event, buffer);

        protected void OnDestroy()
        {
            // The buffer is removed only if it was added, and is then released. The material
            // destroyed here is this component's copy.
            if (installed && cam != null && buffer != null)
                cam.RemoveCommandBuffer(Event, buffer);
            installed = false;
            buffer?.Release();
            buffer = null;
            if (material != null)
                Destroy(material);
            material = null;
        }
    }
}
