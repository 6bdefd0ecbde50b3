/* Stand-in for the engine: shaders, materials and property blocks, lights and the scene-wide render
 * settings. Material values are held in dictionaries by property id; HasProperty is true for a
 * property that has a value. Nothing is drawn. */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Every name gives a new shader in this stub, unlike Unity, where Shader.Find returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;
    }

    /* The values of a material or a property block, by property id. */
    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, ComputeBuffer value) => values[id] = value;
        public float GetFloat(int id) => Get<float>(id);
        public Color GetColor(int id) => Get<Color>(id);
        public void Clear() => values.Clear();
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; name = source.name;
            props.values = new Dictionary<int, object>(source.props.values);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        /// <summary>
        /// A property counts only once a value has been set on this material, unlike Unity, where
        /// HasProperty asks whether the shader declares the property, set or not.
        /// </summary>
        public bool HasProperty(int id) => props.values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => props.SetFloat(id, value);
        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public float GetFloat(int id) => props.Get<float>(id);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => props.SetColor(id, value);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public Color GetColor(int id) => props.Get<Color>(id);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int id, Vector4 value) => props.SetVector(id, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public void SetTexture(int id, Texture value) => props.SetTexture(id, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(name, value);
        public void SetMatrix(int id, Matrix4x4 value) => props.values[id] = value;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetVectorArray(int id, List<Vector4> values) => props.values[id] = values.ToArray();
        public void SetVectorArray(int id, Vector4[] values) => props.values[id] = values;
        public void SetBuffer(int id, ComputeBuffer buffer) => props.values[id] = buffer;
        /// <summary>
        /// This stub stores no tiling or offset, unlike Unity, which keeps them on the material.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) { }
        public void SetTextureOffset(string name, Vector2 value) { }
        public void DisableKeyword(string keyword) { }
        /// <summary>
        /// This stub always reports success and draws nothing, unlike Unity, which can return false
        /// when the pass cannot be used.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }

    public static class QualitySettings
    {
        /// <summary>
        /// This stub always reports linear, unlike Unity, which reports the project's chosen colour
        /// space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Texture customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
    }
}
