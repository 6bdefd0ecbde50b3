/* Stand-in for the engine: UnityEngine.Object (identity, null semantics of destroyed objects, Destroy, Instantiate with
   hierarchy cloning, Find*), GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only two members exist in this stub; Unity's HideFlags also has HideInInspector, DontSave,
    /// HideAndDontSave and others, so code that uses those will not compile against it.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1 }

    public class Object
    {
        static int nextId;
        internal static List<Object> all = new List<Object>();
        [NonSerialized] readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal float destroyAt = -1f;
        string objectName;
        public HideFlags hideFlags;

        public Object() { all.Add(this); }
        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.destroyAt >= 0f && obj.destroyAt <= Time.time + t) return;
            obj.destroyAt = Time.time + t;
            if (!EngineHost.pendingDestroy.Contains(obj)) EngineHost.pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.parent != null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            else go.sceneData = SceneManager.dontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        // Live scene objects of a type (components on active objects unless includeInactive; non-scene objects are never found).
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (var o in all.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || !go.isSceneObject) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return o;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = GameObject.CloneShell(src, map);
                foreach (var pair in map.ToArray()) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
                copy.name = src.name + "(Clone)";
                Transform t = copy.transform, st = src.transform;
                if (parent != null) t.SetParent(parent, worldPositionStays);
                if (place != null) { t.position = place.Value.pos; t.rotation = place.Value.rot; }
                else if (parent == null || worldPositionStays) { t.position = st.position; t.rotation = st.rotation; }
                copy.ActivateTree();
                return map[original];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<Object, Object> { { original, clone } });
            clone.name = original.name + "(Clone)";
            return clone is ScriptableObject so ? ScriptableObject.Started(so) : clone;
        }

        // Copies the fields the engine would serialize: all fields of engine types; public or [SerializeField] ones of
        // script types. Object references into the cloned hierarchy point to the copies; lists and arrays are copied.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly && !engine) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!engine && !Serializable(f.FieldType)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var v = f.GetValue(from);
                    f.SetValue(to, v is Events.UnityEventBase e ? e.CloneEvent() : CopyValue(v, map, engine));
                }
            }
        }
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.Assembly == typeof(Object).Assembly || Marked(t) && !t.IsGenericType && !typeof(IEnumerable).IsAssignableFrom(t);
        }
        static bool Marked(Type t) => t.IsDefined(typeof(SerializableAttribute), false);
        static object CopyValue(object v, Dictionary<Object, Object> map, bool engine)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, engine), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(CopyValue(e, map, engine));
                    return nl;
            }
            Type t = v.GetType();
            if (t.IsValueType || engine && t.Assembly != typeof(Object).Assembly || !Marked(t) && t.Assembly != typeof(Object).Assembly) return v;
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal List<Component> components = new List<Component>();
        [NonSerialized] internal Transform tr;
        [NonSerialized] internal SceneData sceneData;
        bool selfActive = true;
        /// <summary>
        /// Any integer can be stored here. Unity only takes layers 0 to 31 and logs an error for a
        /// value outside that range.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be stored here, including one that names no defined tag. Unity throws a
        /// UnityException when a GameObject's tag is set to an undefined tag.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)))
        {
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        GameObject(string name, bool rect)
        {
            base.name = name;
            sceneData = SceneManager.activeScene;
            tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            components.Add(tr);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (tr.parentTr == null ? sceneData != null : tr.parentTr.gameObject.activeInHierarchy);
        public Scene scene => new Scene(tr.root.gameObject.sceneData);
        internal bool isSceneObject => tr.root.gameObject.sceneData != null;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was && !activeInHierarchy) DeactivateTree();
            else if (!was && activeInHierarchy) ActivateTree();
        }
        // Awake (once) and OnEnable for every behaviour that has just become active, parents first.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (c is Behaviour b && !b.destroyed && gameObject.activeInHierarchy) b.Activate();
            foreach (Transform child in tr.children.ToArray()) if (child.gameObject.selfActive) child.gameObject.ActivateTree();
        }
        internal void DeactivateTree()
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Deactivate();
            foreach (Transform child in tr.children.ToArray()) if (child.gameObject.selfActive) child.gameObject.DeactivateTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(tr is RectTransform)) tr.ReplaceWith(new RectTransform());
                return tr;
            }
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("AddComponent asks for a non-component type " + type);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1 }) if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }
        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) EngineHost.behaviours.Add(b);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        // This object and its descendants, depth first; inactive ones (and all below them) only when asked.
        IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in tr.children.ToArray()) foreach (var g in c.gameObject.Below(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public static GameObject Find(string name)
        {
            foreach (var o in all.ToArray())
                if (o is GameObject g && !g.destroyed && g.isSceneObject && g.activeInHierarchy)
                {
                    if (name.Contains('/')) { var root = name.TrimStart('/'); int i = root.IndexOf('/'); if (g.tr.parent == null && g.name == root.Substring(0, i)) { var t = g.tr.Find(root.Substring(i + 1)); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; } }
                    else if (g.name == name) return g;
                }
            return null;
        }

        internal static GameObject CloneShell(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.tr is RectTransform) { selfActive = src.selfActive, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = g; map[src.tr] = g.tr;
            g.tr.CopyLocal(src.tr);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in src.tr.children)
            {
                CloneShell(child.gameObject, map).tr.Link(g.tr);
            }
            return g;
        }

        // Disables and destroys the whole hierarchy now: OnDisable, then OnDestroy, children before parents.
        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            DestroyTree();
            if (tr.parent != null) tr.parent.children.Remove(tr);
            tr.parentTr = null;
        }
        void DestroyTree()
        {
            foreach (Transform child in tr.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Destroyed();
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go?.tr;
        public override string name { get => go?.name ?? base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => go.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (destroyed) return;
            // Destroying a Transform here tears down its whole GameObject hierarchy. Unity refuses
            // to destroy a Transform, logs an error and leaves the object in place.
            if (this is Transform) { go.DestroyHierarchy(); return; }
            if (this is Behaviour b) { b.Deactivate(); b.Destroyed(); }
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        [NonSerialized] internal bool awoken, started, enableSent;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!awoken || destroyed || !go.activeInHierarchy) return;
                if (value) SendEnable(); else SendDisable();
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && go != null && go.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken) { awoken = true; EngineHost.Call(this, "Awake"); }
            if (isEnabled && !destroyed && go.activeInHierarchy) SendEnable();
        }
        internal void Deactivate()
        {
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            SendDisable();
        }
        void SendEnable() { if (enableSent) return; enableSent = true; EngineHost.Call(this, "OnEnable"); }
        void SendDisable() { if (!enableSent) return; enableSent = false; EngineHost.Call(this, "OnDisable"); }
        internal void Destroyed() { if (awoken) EngineHost.Call(this, "OnDestroy"); destroyed = true; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this, routine = routine };
            co.stack.Push(routine);
            EngineHost.coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var co in EngineHost.coroutines.ToArray()) if (co.owner == this && co.routine == routine) co.Stop(); }
        public void StopAllCoroutines() { foreach (var co in EngineHost.coroutines.ToArray()) if (co.owner == this) co.Stop(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => Started((ScriptableObject)Activator.CreateInstance(type, true));
        internal static ScriptableObject Started(ScriptableObject so) { EngineHost.Call(so, "Awake"); EngineHost.Call(so, "OnEnable"); return so; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// Nothing in this stub reads this attribute, so AddComponent will add a second component of a
    /// marked type. Unity refuses to add that second component.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
