// Stand-in for the engine (UnityEngine): objects, game objects, components, behaviours, coroutines and Instantiate.
// Prefab assets: GameObject.CreateAsset(name) makes a GameObject that is an asset, not a scene object (as a prefab is):
// its components get no Awake/Start/Update, FindObjectsByType does not see it, Resources.FindObjectsOfTypeAll does, and
// Instantiate of it gives a live scene copy. GameObjects parented under an asset are part of the asset (add their
// components after parenting, or they wake as scene objects first).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: an instance-id registry used for lookup and for
    /// fake-null checks, game objects with component lists and hierarchy searches, and Instantiate,
    /// which clones a hierarchy with memberwise component copies and then re-points fields from the
    /// source tree to the copies. Lifecycle calls, destruction and coroutine stepping go through
    /// Engine.
    /// </summary>
    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        // Every live object (scene objects, assets, materials, textures...), by instance id.
        internal static readonly Dictionary<int, Object> Registry = new Dictionary<int, Object>();
        private static int _nextId;
        private int _id;
        private string _name = "";
        internal bool destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            _id = Interlocked.Increment(ref _nextId);
            destroyed = false;
            lock (Registry) Registry[_id] = this;
        }

        internal void Unregister()
        {
            destroyed = true;
            lock (Registry) Registry.Remove(_id);
        }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Engine.Doom(obj, t);
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where the target is kept when a new scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static T[] Find<T>(Func<Object, bool> keep)
        {
            var found = new List<T>();
            lock (Registry)
                foreach (Object o in Registry.Values)
                    if (o is T t && !o.destroyed && keep(o)) found.Add(t);
            return found.ToArray();
        }

        // Live active scene objects only (components on inactive or asset objects are not seen).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(o => o is Component c ? c.gameObject.Live : !(o is GameObject g) || g.Live);

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject or a Component can be cloned here: for any other object, such as a
            // ScriptableObject, t is null and the call fails, unlike Unity, which clones it.
            Transform t = (original as GameObject)?.transform ?? (original as Component)?.transform;
            return Instantiate(original, t.position, t.rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (IsNull(src)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (Object k in map.Values)
                if (k is Component c && !(k is Transform)) Remap(c, map);
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(position, rotation);
            root.SetActive(src.activeSelf);
            return (T)map[original];
        }

        // Builds an inactive copy of the hierarchy; components are cloned memberwise.
        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.active = false;
            map[src] = go;
            map[src.transform] = go.transform;
            Transform s = src.transform, d = go.transform;
            d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var k = (Component)c.MemberwiseClone();
                k.Register();
                k.awoken = k.started = false;
                k.go = go;
                k.Cloned();
                go.components.Add(k);
                Engine.Components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in s.children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.active = child.gameObject.activeSelf;
                cg.transform.SetParent(d, false);
            }
            return go;
        }

        // Fields pointing into the source hierarchy (also in arrays and lists) point to the clones; arrays and lists
        // are the clone's own (as serialized fields are), not the source's.
        private static void Remap(Component k, Dictionary<Object, Object> map)
        {
            for (Type t = k.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(k);
                    if (v is Object o)
                    {
                        if (map.TryGetValue(o, out Object m)) f.SetValue(k, m);
                    }
                    else if (v is Array a)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(k, copy);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) copy.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                        f.SetValue(k, copy);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset;
        private readonly Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.go = this;
            components.Add(_transform);
        }

        // Host/game-facing: a prefab asset (see the top of this file).
        public static GameObject CreateAsset(string name) => new GameObject(name) { asset = true };

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => _transform.root.gameObject.asset;
        // A scene object that runs: not destroyed, active in the hierarchy and not part of an asset.
        internal bool Live => !destroyed && activeInHierarchy && !IsAsset;

        public void SetActive(bool value)
        {
            if (active != value) Engine.Refresh(this, () => active = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            Engine.Components.Add(c);
            // Only a ParticleSystem gets a required component added here, unlike Unity, which adds
            // every component named by a RequireComponent attribute on the new component's type.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (Live) Engine.Wake(c);
            return c;
        }

        internal void Subtree(List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.Add(this);
            foreach (Transform c in _transform.children) c.gameObject.Subtree(into, includeInactive);
        }

        private List<GameObject> Down(bool includeInactive)
        {
            var l = new List<GameObject>();
            Subtree(l, includeInactive);
            return l;
        }

        private List<GameObject> Up(bool includeInactive)
        {
            var l = new List<GameObject>();
            for (Transform t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) l.Add(t.gameObject);
            return l;
        }

        private static List<Component> Gather(List<GameObject> gos, Type type, bool first)
        {
            var found = new List<Component>();
            foreach (GameObject g in gos)
                foreach (Component c in g.components)
                    if (type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                        if (first) return found;
                    }
            return found;
        }

        private static T One<T>(List<Component> l) => l.Count > 0 ? (T)(object)l[0] : default;

        private static T[] All<T>(List<Component> l)
        {
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }

        private List<GameObject> Self => new List<GameObject> { this };

        public T GetComponent<T>() => One<T>(Gather(Self, typeof(T), true));
        public Component GetComponent(Type type) => One<Component>(Gather(Self, type, true));
        public T[] GetComponents<T>() => All<T>(Gather(Self, typeof(T), false));
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => One<T>(Gather(Down(includeInactive), typeof(T), true));
        public Component GetComponentInChildren(Type type, bool includeInactive) => One<Component>(Gather(Down(includeInactive), type, true));
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => All<T>(Gather(Down(includeInactive), typeof(T), false));
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => All<Component>(Gather(Down(includeInactive), type, false));
        public T GetComponentInParent<T>() => One<T>(Gather(Up(false), typeof(T), true));
        public T[] GetComponentsInParent<T>() => All<T>(Gather(Up(false), typeof(T), false));
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        internal bool Live => !destroyed && go != null && go.Live;

        // Engine-side hooks of the built-in components.
        internal virtual void OnAwake() { }
        internal virtual void OnFixedStep(float dt) { }
        internal virtual void OnFrame(float dt) { }
        internal virtual void Cloned() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && Live) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && Live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();

        internal override void Cloned() => routines = new List<Coroutine>();

        // Runs to the first yield now; then steps once a frame (after Update).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            if (Engine.Step(co)) routines.Add(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Engine.Call(o, "Awake");
            Engine.Call(o, "OnEnable");
            return o;
        }
    }

    public static class Resources
    {
        // Every live object: scene objects, inactive ones and assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(o => true);
    }
}
