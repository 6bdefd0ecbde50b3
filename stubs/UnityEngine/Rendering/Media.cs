/* Stand-in for the engine: audio sources and clips, asset bundles, post-processing, the entity
 * world (Unity.Entities) and the input-action library (InControl). Audio plays nothing; a bundle
 * loads only from an existing file and hands out blank assets of the asked type by name. */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
        public int frequency { get; set; } = 44100;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public int timeSamples { get; set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        /* A blank asset of the type (a model for a GameObject), named after the file it stands for; the same one on each load. */
        public Object LoadAsset(string name, Type type)
        {
            string key = type.FullName + ":" + name;
            if (loaded.TryGetValue(key, out Object asset)) return asset;
            string shortName = Path.GetFileNameWithoutExtension(name);
            if (type == typeof(GameObject)) asset = BlankModel(shortName);
            else if (type == typeof(Material)) asset = new Material(Shader.Find(shortName));
            else if (type.GetConstructor(Type.EmptyTypes) != null && !typeof(Component).IsAssignableFrom(type)) asset = (Object)Activator.CreateInstance(type);
            if (asset != null) asset.name = shortName;
            return loaded[key] = asset;
        }

        /* A prefab in no scene: one renderer drawing a unit cube with a blank material, so that it has a size
           whichever way a model is turned (a card lies flat until its pose stands it up). */
        static GameObject BlankModel(string name)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { sceneData = null };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f);
            var mesh = new Mesh { name = name, vertices = corners, triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 } };
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            return go;
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T> { public T value; }
    public class BoolParameter : ParameterOverride<bool> { }
    public class FloatParameter : ParameterOverride<float> { }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }
    public sealed class ColorGrading : PostProcessEffectSettings { public FloatParameter postExposure = new FloatParameter(); }
    public sealed class AutoExposure : PostProcessEffectSettings { }
    public sealed class Bloom : PostProcessEffectSettings { public FloatParameter intensity = new FloatParameter(); }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.Find(s => s is T) as T;
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f, priority;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
    }
}

namespace Unity.Entities
{
    /* The entity world: holds the managers (systems) the game made, by type. */
    public class World
    {
        public static World Active { get; set; }
        readonly Dictionary<Type, object> managers = new Dictionary<Type, object>();
        public T CreateManager<T>() where T : class, new()
        {
            var m = new T();
            managers[typeof(T)] = m;
            return m;
        }
        public T GetExistingManager<T>() where T : class => managers.TryGetValue(typeof(T), out object m) ? (T)m : null;
    }
}

namespace InControl
{
    public enum Mouse { None, LeftButton, RightButton, MiddleButton, PositiveScrollWheel, NegativeScrollWheel }

    /* An input action bound to keys; its state is read from the engine's Input each time. */
    public class PlayerAction
    {
        readonly UnityEngine.KeyCode[] keys;
        public string Name { get; }
        public PlayerAction(string name, params UnityEngine.KeyCode[] keys) { Name = name; this.keys = keys; }
        public bool IsPressed => Array.Exists(keys, UnityEngine.Input.GetKey);
        public bool WasPressed => Array.Exists(keys, UnityEngine.Input.GetKeyDown);
    }
}
