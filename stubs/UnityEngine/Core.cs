// Stand-in for the game engine: objects, components, the frame loop and coroutines, run plainly
// here so that the game's scripts work as the engine would call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name;
        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj) => Engine.toDestroy.Add(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.kept.Add(target is Component c ? c.gameObject : (GameObject)target);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        /// <summary>
        /// Only GameObject originals work here, and position and rotation are ignored, unlike the
        /// engine, which clones any object and places the copy at the given position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)(Object)Engine.Clone((GameObject)(Object)original, parent);

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, whereas the
        /// engine returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Active().OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool asset;

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, where the engine gives a plain Transform to
            // objects outside a canvas.
            Attach(new RectTransform());
            Engine.roots.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null ? !asset : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Engine.AwakeTree(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        /// <summary>Each of this behaviour's routines is dropped at its next resume.</summary>
        public void StopAllCoroutines() { foreach (var r in Engine.routines) if (r.owner == this) r.owner = null; }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                if (_parent is null) Engine.roots.Remove(gameObject); else _parent.children.Remove(this);
                _parent = value;
                if (value is null) Engine.roots.Add(gameObject); else value.children.Add(this);
            }
        }

        /// <summary>
        /// Only a direct child's exact name matches, while the engine's Find also follows paths
        /// separated by slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta, anchorMin, anchorMax;
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        int frame;
        float until;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Coroutine { owner = owner };
            r.stack.Push(routine);
            Engine.routines.Add(r);
            r.Run();
            return r;
        }

        // Runs until the next yield; false once the routine is over.
        bool Run()
        {
            try
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    wait = top.Current;
                    frame = Time.frameCount;
                    if (wait is WaitForSeconds w) until = Time.time + w.seconds;
                    return true;
                }
            }
            catch (Exception e)
            {
                Engine.Report(e);
            }
            Engine.routines.Remove(this);
            return false;
        }

        /// <summary>
        /// Routines keep running after their owner's object is deactivated, whereas the engine
        /// stops them then; only a destroyed or stopped owner ends them here.
        /// </summary>
        internal void Resume()
        {
            if (owner == null) { Engine.routines.Remove(this); return; }
            if (Time.frameCount <= frame) return;
            if (wait is WaitForSeconds && Time.time < until - 0.0001f) return;
            if (wait is AsyncOperation op && !op.isDone) return;
            Run();
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation
    {
        public virtual bool isDone => true;
    }

    /// <summary>
    /// The host side of the stand-in: runs frames, builds scenes and registers prefabs.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);
        internal static readonly List<Object> toDestroy = new List<Object>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static string pendingScene;
        internal static string sceneName = "";
        static bool loading;

        /// <summary>Names of the clips that audio sources started, in order.</summary>
        public static readonly List<string> StartedClips = new List<string>();
        /// <summary>Exceptions thrown by the scripts; the engine logs them and goes on.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Destroys everything and starts over at frame 0.</summary>
        public static void Reset()
        {
            foreach (var go in roots.Concat(assets.Values.OfType<GameObject>()).ToList()) MarkTree(go);
            roots.Clear(); kept.Clear(); toDestroy.Clear(); routines.Clear(); assets.Clear(); scenes.Clear();
            StartedClips.Clear(); Exceptions.Clear(); Input.keys.Clear(); Input.buttons.Clear(); Resources.cache.Clear();
            pendingScene = null; sceneName = ""; Time.frameCount = 0;
        }

        public static void RegisterScene(string name, Action builder) => scenes[name] = builder;

        public static void RegisterPrefab(string path, GameObject prefab)
        {
            prefab.asset = true;
            roots.Remove(prefab);
            assets[path] = prefab;
        }

        /// <summary>Runs a builder as a scene load does: Awake comes once every field is set.</summary>
        public static void Build(Action builder)
        {
            loading = true;
            try { builder(); } finally { loading = false; }
            foreach (var root in roots.ToList()) AwakeTree(root);
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Input.keys.Add(key); else Input.keys.Remove(key);
        }

        /// <summary>
        /// Only Awake, Start, FixedUpdate, Update and animator end events are ever called.
        /// OnEnable, OnDisable, OnDestroy and LateUpdate never run, unlike in the engine.
        /// FixedUpdate also runs once per frame here rather than once per fixed time step.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            var behaviours = Active().OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours) if (!b.started && Alive(b)) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (b.started && Alive(b)) Call(b, "FixedUpdate");
            foreach (var b in behaviours) if (b.started && Alive(b)) Call(b, "Update");
            foreach (var r in routines.ToList()) r.Resume();
            foreach (var c in Active())
            {
                if (c is Animator a && Alive(a)) a.Advance(Time.deltaTime);
                if (c is AudioSource s) s.Advance(Time.deltaTime);
            }
            foreach (var o in toDestroy.ToList()) DestroyNow(o);
            toDestroy.Clear();
            if (pendingScene != null)
            {
                sceneName = pendingScene;
                pendingScene = null;
                foreach (var root in roots.Where(r => !kept.Contains(r)).ToList()) DestroyNow(root);
                if (scenes.TryGetValue(sceneName, out var builder)) Build(builder);
            }
        }

        static bool Alive(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static IEnumerable<Component> Active()
        {
            var list = new List<Component>();
            void Collect(GameObject go)
            {
                if (!go.active) return;
                list.AddRange(go.components);
                foreach (var child in go.transform.children) Collect(child.gameObject);
            }
            foreach (var root in roots) Collect(root);
            return list;
        }

        internal static void AwakeTree(GameObject go)
        {
            if (loading || !go.activeInHierarchy) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (b.awoken) continue;
                b.awoken = true;
                Call(b, "Awake");
            }
            foreach (var child in go.transform.children.ToList()) AwakeTree(child.gameObject);
        }

        /// <summary>Calls a script's method by name at any access level, as the engine does.</summary>
        internal static void Call(Component target, string name, params object[] args)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                var types = args.Select(a => a?.GetType() ?? typeof(string)).ToArray();
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                methods[(type, name)] = method;
            }
            try { method?.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogError(e.ToString());
        }

        static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                if (go.destroyed) return;
                if (go.transform.parent is null) roots.Remove(go); else go.transform.parent.children.Remove(go.transform);
                MarkTree(go);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        static void MarkTree(GameObject go)
        {
            go.destroyed = true;
            kept.Remove(go);
            foreach (var c in go.components) c.destroyed = true;
            foreach (var child in go.transform.children) MarkTree(child.gameObject);
        }

        /// <summary>
        /// Copies a whole hierarchy: components of the same types with their fields copied, and
        /// references into the original pointed at the copy's own objects.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            bool wasLoading = loading;
            loading = true;
            GameObject CloneTree(GameObject src, Transform to)
            {
                var dst = new GameObject(src.name) { active = src.active };
                dst.transform.parent = to;
                map[src] = dst;
                foreach (var c in src.components)
                {
                    var n = c is Transform ? dst.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                    if (!(c is Transform)) dst.Attach(n);
                    map[c] = n;
                    pairs.Add((c, n));
                }
                foreach (var child in src.transform.children.ToList()) CloneTree(child.gameObject, dst.transform);
                return dst;
            }
            var copy = CloneTree(original, parent);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            loading = wasLoading;
            AwakeTree(copy);
            return copy;
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            object Map(object v)
            {
                if (v != null && map.TryGetValue(v, out var mapped)) return mapped;
                if (v is Array a)
                {
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Map(a.GetValue(i)), i);
                    return na;
                }
                if (v is IList l && v.GetType().IsGenericType)
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Map(x));
                    return nl;
                }
                return v;
            }
            for (var t = src.GetType(); t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                // Every instance field is copied, private ones without SerializeField included,
                // where the engine's copy keeps only serialized fields and leaves the rest at
                // their defaults.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Transform) && f.Name != nameof(Transform.rotation)) continue;
                    f.SetValue(dst, Map(f.GetValue(src)));
                }
            }
        }
    }
}
