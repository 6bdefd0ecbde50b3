/* Stand-in for the engine: the player loop. The host program boots the engine, registers scene builders, sets the
   input state and runs frames; this drives the MonoBehaviour life cycle, coroutines, Time and end-of-frame destroys. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        public static Vector3 MousePosition;
        // Wheel movement for the next frame (Input.mouseScrollDelta.y); the frame takes it and sets this back to 0.
        public static float MouseScroll;
        public static bool QuitRequested;
        // Whether the pointer is on a UI element (EventSystem.IsPointerOverGameObject).
        public static bool PointerOverUI;

        internal static List<Behaviour> behaviours = new List<Behaviour>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Object> pendingDestroy = new List<Object>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static float fixedTime;
        static bool quitPending, quitDone;

        // Resets the engine: every object from before is gone (compares equal to null), time, input and scenes start over.
        public static void Boot(string persistentDataPath)
        {
            foreach (var o in Object.all) o.destroyed = true;
            Object.all = new List<Object>();
            behaviours = new List<Behaviour>(); coroutines = new List<Coroutine>(); pendingDestroy = new List<Object>();
            held.Clear(); Input.now.Clear(); Input.before.Clear(); Input.scroll = Vector2.zero;
            MousePosition = Vector3.zero; MouseScroll = 0f; PointerOverUI = false;
            QuitRequested = quitPending = quitDone = false; fixedTime = 0f;
            Time.Reset(); Random.InitState(12345); SceneManager.Reset(); EventSystem.current = null;
            Application.persistentDataPath = persistentDataPath;
        }

        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        // Quits as closing the window does: the next RunFrame ends with OnApplicationQuit on the active behaviours and
        // then destroys every object.
        public static void Quit() { quitPending = true; QuitRequested = true; }

        // Root objects of the loaded scenes and of DontDestroyOnLoad, oldest first.
        public static GameObject[] RootObjects() => Object.all.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.isSceneObject).ToArray();

        // Takes a root object out of the scenes, as a prefab asset is: it stays in memory, runs no life cycle, is not
        // found by FindObjectsOfType, and Instantiate makes live copies of it.
        public static void MakeAsset(GameObject go)
        {
            if (go.activeInHierarchy) go.DeactivateTree();
            go.transform.SetParent(null, false);
            go.sceneData = null;
        }

        // One frame: destroys asked for between frames, time, input, FixedUpdate steps, Start, Update, coroutines, LateUpdate,
        // end-of-frame coroutines, destroys.
        public static void RunFrame(float dt)
        {
            if (quitDone) return;
            // What the host did between frames (clicks, typing) counts as the end of the previous frame.
            FlushDestroys();
            Time.Advance(dt);
            Input.before = Input.now; Input.now = new HashSet<KeyCode>(held);
            Input.scroll = new Vector2(0f, MouseScroll); MouseScroll = 0f;
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (Running(b) && !b.started)
                {
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
            for (fixedTime += Time.deltaTime; fixedTime >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; fixedTime -= Time.fixedDeltaTime)
            {
                Time.inFixedStep = true;
                foreach (var b in list) if (Running(b) && b.started) Call(b, "FixedUpdate");
                Time.inFixedStep = false;
            }
            foreach (var b in list) if (Running(b) && b.started) Call(b, "Update");
            RunCoroutines(false);
            foreach (var b in list) if (Running(b) && b.started) Call(b, "LateUpdate");
            RunCoroutines(true);
            FlushDestroys();
            if (quitPending)
            {
                quitPending = false; quitDone = true;
                foreach (var b in behaviours.ToArray()) if (Running(b)) Call(b, "OnApplicationQuit");
                foreach (var g in RootObjects()) g.DestroyHierarchy();
            }
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
            Object.all.RemoveAll(o => o.destroyed);
        }

        static void FlushDestroys()
        {
            foreach (var o in pendingDestroy.ToArray())
                if (o.destroyed || o.destroyAt <= Time.time) { pendingDestroy.Remove(o); Object.DestroyImmediate(o); }
        }

        static bool Running(Behaviour b) => !b.destroyed && b.awoken && b.isActiveAndEnabled;

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (co.Ready(endOfFrame)) co.Step();
        }

        // Calls a life-cycle method the way the engine does: by name, whatever its access, the most derived one.
        internal static object Call(object target, string method, params object[] args)
        {
            var m = Find(target.GetType(), method, args.Length);
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
        internal static MethodInfo Find(Type type, string name, int argCount = 0)
        {
            if (methods.TryGetValue((type, name, argCount), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
            return methods[(type, name, argCount)] = m;
        }
    }
}
