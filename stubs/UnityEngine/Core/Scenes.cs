/* Stand-in for the engine: UnityEngine.SceneManagement. Scenes are built in code by the builders registered in
   EngineHost.SceneBuilders. */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal string name;
        internal bool loaded = true;
        internal SceneData(string name) { this.name = name; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public string path => data == null || data == SceneManager.dontDestroyScene ? "" : "Assets/Scenes/" + data.name + ".unity";
        public bool isLoaded => data != null && data.loaded;
        public int handle => data?.handle ?? 0;
        public bool IsValid() => data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            // An invalid scene gives an empty array in this stub. Unity throws an
            // ArgumentException for a scene that is not valid or not loaded.
            return Object.all.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.sceneData == d && d != null).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public bool Equals(Scene o) => data == o.data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static SceneData activeScene, dontDestroyScene;
        internal static List<SceneData> scenes = new List<SceneData>();
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Reset()
        {
            activeScene = new SceneData("Init");
            dontDestroyScene = new SceneData("DontDestroyOnLoad");
            scenes = new List<SceneData> { activeScene };
            sceneLoaded = null;
        }
        public static int sceneCount => scenes.Count;
        public static Scene GetActiveScene() => new Scene(activeScene);
        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        // Loads at once: a single load first destroys the loaded scenes' objects (not those kept with DontDestroyOnLoad),
        // then the builder fills the new, active scene, then sceneLoaded fires.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!EngineHost.SceneBuilders.TryGetValue(sceneName, out var build))
                throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in scenes.ToArray())
                {
                    foreach (var g in new Scene(s).GetRootGameObjects()) g.DestroyHierarchy();
                    s.loaded = false;
                }
                scenes.Clear();
            }
            var scene = new SceneData(sceneName);
            scenes.Add(scene);
            var previous = activeScene;
            activeScene = scene;
            build();
            if (mode == LoadSceneMode.Additive) activeScene = previous;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }
    }
}
