// Stand-in for the Unity engine's object model (UnityEngine): objects, the transform tree, behaviours and
// their life cycle, Instantiate's copy, coroutines, time, input and Resources, run by the fixed frame loop
// of World. Written for this plug-in's host stand-in only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Copier.Copy(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copier.Copy(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copier.Copy(original, null, true, position, rotation);
        public static void Destroy(Object o, float delay = 0f) { if (o) World.destroyQueue.Add((o, Time.time + delay)); }
        public static void DestroyImmediate(Object o) => World.DestroyNow(o);
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// Asking for GameObject gives an empty array here, since a GameObject is not among its own
        /// components; Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            World.objects.OfType<GameObject>().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            World.objects.Add(this);
        }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; World.Refresh(transform); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = Attach(t);
            if (c is MonoBehaviour mb) World.Refresh(new[] { mb });
            return c;
        }
        internal Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) World.behaviours.Add(mb);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Tree()));

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 sc = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                var ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(sc.x, ps.x), Div(sc.y, ps.y), Div(sc.z, ps.z));
                rotation = rot; position = pos;
            }
            World.Refresh(this);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public Vector3 position
        {
            get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Unscale(Vector3 v, Vector3 s) => new(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        public Vector3 TransformPoint(Vector3 p) { var l = localPosition + localRotation * Vector3.Scale(localScale, p); return parentT ? parentT.TransformPoint(l) : l; }
        public Vector3 InverseTransformPoint(Vector3 p) { var q = parentT ? parentT.InverseTransformPoint(p) : p; return Unscale(Quaternion.Inverse(localRotation) * (q - localPosition), localScale); }
        public Vector3 TransformVector(Vector3 v) { var l = localRotation * Vector3.Scale(localScale, v); return parentT ? parentT.TransformVector(l) : l; }
        public Vector3 InverseTransformVector(Vector3 v) { var q = parentT ? parentT.InverseTransformVector(v) : v; return Unscale(Quaternion.Inverse(localRotation) * q, localScale); }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledField = true;
        public bool enabled { get => enabledField; set { if (enabledField == value) return; enabledField = value; World.Refresh(transform); } }
        public bool isActiveAndEnabled => enabledField && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, on, started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (World.StepCoroutine(c)) World.coroutines.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity also calls its Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Coroutine { internal MonoBehaviour owner; internal IEnumerator routine; internal float wakeAt; }
    public class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float s) => seconds = s; }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// deltaTime is always 0.02 here, even in Update; in Unity it follows the actual frame time
        /// there.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
    }

    public enum KeyCode { None, Space, Return, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new(), down = new();
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    }

    public static class Resources
    {
        // the game stand-in's prefabs by path; filled by the game at start
        internal static readonly Dictionary<string, GameObject> prefabs = new();
        public static T Load<T>(string path) where T : Object
        {
            if (prefabs.Count == 0) Game.BuildPrefabs();
            return prefabs.TryGetValue(path, out var go) ? go as T ?? go.GetComponent<T>() : null;
        }
    }

    // The engine's loop: 50 fixed frames a simulated second.
    public static class World
    {
        internal static readonly List<Object> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object o, float at)> destroyQueue = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        // A fresh world: every object of the last one is gone (time goes on).
        public static void Reset()
        {
            foreach (var g in objects.OfType<GameObject>()) foreach (var c in g.components) c.destroyed = true;
            foreach (var o in objects) o.destroyed = true;
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            Input.held.Clear(); Input.down.Clear();
            Resources.prefabs.Clear();
            Game.Reset();
        }

        public static void PressKey(KeyCode k) { Input.held.Add(k); Input.down.Add(k); }
        public static void HoldKey(KeyCode k) => Input.held.Add(k);
        public static void ReleaseKey(KeyCode k) => Input.held.Remove(k);

        public static void Frame()
        {
            Time.time += 0.02f;
            Call("FixedUpdate");
            Physics.Step();
            // Start runs after this frame's FixedUpdate and physics step, so a behaviour enabled
            // since the last frame gets one FixedUpdate before its Start. Unity calls Start before
            // a behaviour's first FixedUpdate.
            foreach (var b in Live()) if (!b.started && b.on) { b.started = true; Invoke(b, "Start"); }
            Call("Update");
            foreach (var c in coroutines.ToList())
                if (!c.owner || !c.owner.isActiveAndEnabled || (Time.time >= c.wakeAt && !StepCoroutine(c))) coroutines.Remove(c);
            Call("LateUpdate");
            Input.down.Clear();
            foreach (var d in destroyQueue.ToList())
                if (d.at <= Time.time + 1e-4f) { destroyQueue.Remove(d); DestroyNow(d.o); }
        }

        public static void Run(float seconds) { for (int n = (int)Math.Round(seconds / 0.02f); n > 0; n--) Frame(); }

        static List<MonoBehaviour> Live() => behaviours.Where(b => b.on && !b.destroyed).ToList();
        static void Call(string method) { foreach (var b in Live()) if (b.on) Invoke(b, method); }

        internal static bool StepCoroutine(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) return false;
                // Any yielded value other than WaitForSeconds waits exactly one frame, including a
                // nested IEnumerator or Coroutine, which Unity would first run to its end.
                c.wakeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
                return true;
            }
            catch (Exception e) { Console.WriteLine(e); return false; }
        }

        internal static void Invoke(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        // Brings the behaviours under t in line with their active and enabled state.
        internal static void Refresh(Transform t) => Refresh(t.Tree().SelectMany(x => x.gameObject.components.OfType<MonoBehaviour>()).ToList());
        internal static void Refresh(IEnumerable<MonoBehaviour> list)
        {
            foreach (var b in list)
            {
                if (b.destroyed) continue;
                if (!b.awoken && b.go.activeInHierarchy) { b.awoken = true; Invoke(b, "Awake"); }
                bool want = b.isActiveAndEnabled && b.awoken && !b.destroyed;
                if (want && !b.on) { b.on = true; Invoke(b, "OnEnable"); }
                else if (!want && b.on) { b.on = false; Invoke(b, "OnDisable"); }
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToList()) if (c is not Transform) DestroyNow(c);
                g.transform.parentT?.children.Remove(g.transform);
                g.transform.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b)
                {
                    if (b.on) { b.on = false; Invoke(b, "OnDisable"); }
                    if (b.awoken) Invoke(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.go.components.Remove(c);
            }
            o.destroyed = true;
        }
    }

    // Instantiate's deep copy of a GameObject tree.
    static class Copier
    {
        internal static T Copy<T>(T original, Transform parent, bool placed, Vector3 pos, Quaternion rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = original is Component oc ? oc.gameObject : original as GameObject;
            var map = new Dictionary<object, object>();
            var clone = CopyTree(root, map);
            clone.name = root.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && src is not Transform) CopyFields(src, (Component)pair.Value, map);
            if (parent) { clone.transform.parentT = parent; parent.children.Add(clone.transform); }
            if (placed) { clone.transform.position = pos; clone.transform.rotation = rot; }
            World.Refresh(clone.transform);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { active = src.active, layer = src.layer };
            map[src] = g; map[src.transform] = g.transform;
            var t = g.transform;
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.components) if (c is not Transform) map[c] = g.Attach(c.GetType());
            foreach (var child in src.transform.children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parentT = t; t.children.Add(cg.transform);
            }
            return g;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var type = src.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    // UnityEvent fields are left as the clone's constructor made them. Unity
                    // copies their serialized listeners into the clone.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(dst, Map(f.GetValue(src), map));
                }
        }

        static object Map(object v, Dictionary<object, object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Map(a.GetValue(i), map), i);
                return n;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) n.Add(Map(e, map));
                return n;
            }
            // Other reference values, such as instances of plain serializable classes, are shared
            // between original and clone here; Unity gives the clone its own copies.
            return v;
        }
    }
}
