/* Stand-in for the engine: cameras, command buffers, compute buffers and the rendering enums.
 * A camera holds its settings and maps points between the world and the screen with plain
 * perspective (or orthographic) math; rendering draws nothing. */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// These are never invoked in this stub, since nothing renders. Unity calls them around
        /// each camera's culling and rendering.
        /// </summary>
        public static CameraCallback onPreCull, onPostRender;
        readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        float? aspectSet;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => aspectSet ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => aspectSet = value; }

        /* The enabled camera tagged MainCamera. */
        public static Camera main
        {
            get
            {
                foreach (var c in allCameras)
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled);

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        /// <summary>
        /// Draws nothing here. Unity renders the camera's view into its target at once.
        /// </summary>
        public void Render() { }
        public void CopyFrom(Camera other)
        {
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>
        /// Ignored in this stub. Unity makes the camera render into these buffers.
        /// </summary>
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }
        /// <summary>
        /// Buffers are only kept in a list here and never run. Unity executes them at the chosen
        /// point of each render of this camera.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));

        /* Half the view's width and height at distance 1 (perspective) or in world units (orthographic). */
        Vector2 HalfView()
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            Vector2 half = HalfView();
            float d = orthographic ? 1f : p.z;
            return new Vector3((p.x / (half.x * d) + 1f) * 0.5f * pixelWidth, (p.y / (half.y * d) + 1f) * 0.5f * pixelHeight, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfView();
            float d = orthographic ? 1f : position.z;
            float x = (position.x / pixelWidth * 2f - 1f) * half.x * d, y = (position.y / pixelHeight * 2f - 1f) * half.y * d;
            return transform.TransformPoint(new Vector3(x, y, position.z));
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            // For perspective the ray starts at the camera's position in this stub. Unity starts
            // it on the near clip plane, with the same direction.
            Vector3 origin = orthographic ? near : transform.position;
            return new Ray(origin, orthographic ? transform.forward : (near - origin).normalized);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed to true here. Unity reports what the running device supports.
        /// </summary>
        public static bool supportsComputeShaders => true;
        public static bool supportsInstancing => true;
    }

    public static class GeometryUtility
    {
        /* The view's left, right, bottom, top, near and far planes, facing inwards. */
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float hy = camera.orthographic ? camera.orthographicSize : Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), hx = hy * camera.aspect;
            if (camera.orthographic)
            {
                planes[0] = new Plane(r, p - r * hx); planes[1] = new Plane(-r, p + r * hx);
                planes[2] = new Plane(u, p - u * hy); planes[3] = new Plane(-u, p + u * hy);
            }
            else
            {
                planes[0] = new Plane(Vector3.Cross(u, f - r * hx), p); planes[1] = new Plane(Vector3.Cross(f + r * hx, u), p);
                planes[2] = new Plane(Vector3.Cross(f - u * hy, r), p); planes[3] = new Plane(Vector3.Cross(r, f + u * hy), p);
            }
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        Array data;
        public int count { get; }
        public int stride { get; }
        /// <summary>
        /// No arguments are checked in this stub. Unity throws for a count of zero or less, or for
        /// a stride that is not a positive multiple of 4.
        /// </summary>
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        /// <summary>
        /// The stub keeps a reference to the caller's array. Unity copies its contents into the
        /// buffer, so later changes to the array don't reach it.
        /// </summary>
        public void SetData(Array data) => this.data = data;
        public void Release() => data = null;
        public void Dispose() => Release();
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum CullMode { Off, Front, Back }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1 }

    public struct RenderTargetIdentifier
    {
        public readonly object target;
        RenderTargetIdentifier(object target) { this.target = target; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /* A named list of drawing commands: recorded as nothing, run as nothing. */
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { }
        public void SetGlobalColor(int nameID, Color value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
    }
}
