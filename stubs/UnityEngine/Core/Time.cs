/* Stand-in for the engine: Time, Application, Screen, Input, KeyCode, Debug, Resources and the coroutine yield
   instructions. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static float scaledTime, realTime, scaledDelta, realDelta;
        internal static int frames;
        internal static bool inFixedStep;
        public static float time => scaledTime;
        public static float unscaledTime => realTime;
        /// <summary>
        /// Only frame steps advance this in the stub, so it stays fixed within a frame. Unity reads
        /// the real clock, which also moves during a frame.
        /// </summary>
        public static float realtimeSinceStartup => realTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : scaledDelta;
        public static float unscaledDeltaTime => realDelta;
        public static int frameCount => frames;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static void Reset() { scaledTime = realTime = scaledDelta = realDelta = 0f; frames = 0; timeScale = 1f; }
        internal static void Advance(float dt)
        {
            frames++;
            // The step is not capped here. Unity limits deltaTime to Time.maximumDeltaTime after a
            // long frame.
            realDelta = dt; scaledDelta = dt * timeScale;
            realTime += realDelta; scaledTime += scaledDelta;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = "";
        public static string unityVersion => "2019.4.0f1";
        public static bool isPlaying => true;
        public static void Quit() => EngineHost.Quit();
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub, and screen-space UI rects and
        /// camera pixel sizes use it. Unity reports the actual window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    // Input reads the state the host set, as it stood when the frame began; Down/Up hold for the one frame after a change.
    public static class Input
    {
        internal static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        internal static Vector2 scroll;
        static KeyCode Mouse(int button) => KeyCode.Mouse0 + button;
        public static Vector3 mousePosition => EngineHost.MousePosition;
        public static Vector2 mouseScrollDelta => scroll;
        public static bool mousePresent => true;
        public static bool GetMouseButton(int button) => now.Contains(Mouse(button));
        public static bool GetMouseButtonDown(int button) => now.Contains(Mouse(button)) && !before.Contains(Mouse(button));
        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public class TextAsset : Object
    {
        public string text { get; set; } = "";
        /// <summary>
        /// This stub gives the UTF-8 bytes of text. Unity returns the asset file's raw bytes, which
        /// need not be text.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public static class Resources
    {
        // Assets and live objects of a type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.Where(o => !o.destroyed && o is T).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.all.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
        // The game ships no Resources folder here.
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }

    // A running routine: a stack of enumerators (nested IEnumerator yields run inside it) and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal int yieldFrame;
        internal bool done;

        internal void Stop() { done = true; stack.Clear(); }

        // True when what the routine waits for has come; endOfFrame tells whether the frame's end is being run.
        internal bool Ready(bool endOfFrame)
        {
            if (done) return false;
            if (wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || yieldFrame == Time.frameCount) return false;
            if (wait is WaitForSeconds) return Time.time >= resumeAt;
            if (wait is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= resumeAt;
            if (wait is Coroutine c) return c.done;
            return true;
        }

        // Runs the routine until its next yield (or its end).
        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                if (!owner || !owner.gameObject.activeInHierarchy) { Stop(); return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y; yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                if (y is WaitForSecondsRealtime r) resumeAt = Time.realtimeSinceStartup + r.seconds;
                return;
            }
            done = true;
        }
    }
}
