// Stand-in for the engine (UnityEngine): the frame runner (host-facing, not an engine API), Time and Input.
// Engine.Frame() runs one frame as the engine does: Start of new behaviours, FixedUpdate, the physics step and its
// OnCollisionEnter messages, Update,
// particles, coroutines, LateUpdate, then the due destroys; Time advances by a fixed 0.02 s a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float Dt = 0.02f;
        internal static double Now;
        internal static int FrameCount;
        // Every component but transforms, in creation order.
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly List<KeyValuePair<Object, double>> Doomed = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Ceiling(seconds / Dt - 1e-4); n > 0; n--) Frame();
        }

        public static void Frame()
        {
            FrameCount++;
            Input.BeginFrame();
            Component[] all = Components.ToArray();
            foreach (Component c in all)
                if (c is MonoBehaviour b && !b.started && b.awoken && b.enabled && b.Live)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            Each(all, "FixedUpdate");
            foreach (Component c in all) if (c.Live) c.OnFixedStep(Dt);
            Physics.Contacts();
            Each(all, "Update");
            foreach (Component c in all) if (c.Live) c.OnFrame(Dt);
            foreach (Component c in all)
                if (c is MonoBehaviour b && b.routines.Count > 0 && b.Live)
                    foreach (Coroutine co in b.routines.ToArray())
                        if (!Step(co)) b.routines.Remove(co);
            Each(all, "LateUpdate");
            EndOfFrame();
            Components.RemoveAll(c => c.destroyed);
            Input.EndFrame();
            Now += Dt;
        }

        private static void Each(Component[] all, string message)
        {
            foreach (Component c in all)
                if (c is MonoBehaviour b && b.started && b.enabled && b.Live) Call(b, message);
        }

        internal static MethodInfo Message(Type type, string name, Type arg = null)
        {
            if (!Messages.TryGetValue(type, out var byName)) Messages[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
            return byName[name] = m;
        }

        // Calls a message method if the object's type has one; an exception is logged, as the engine does.
        internal static void Call(Object o, string message, object arg = null)
        {
            MethodInfo m = Message(o.GetType(), message, arg?.GetType());
            if (m == null) return;
            try { m.Invoke(o, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Log(e.InnerException); }
        }

        internal static void Log(Exception e) => System.Console.Error.WriteLine(e);

        // One coroutine step; false when it has ended. A yielded IEnumerator runs nested to its end first.
        internal static bool Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                try
                {
                    if (!top.MoveNext()) { co.stack.Pop(); continue; }
                }
                catch (Exception e) { Log(e); return false; }
                if (top.Current is IEnumerator inner) { co.stack.Push(inner); continue; }
                return true;
            }
            return false;
        }

        internal static void Wake(Component c)
        {
            c.awoken = true;
            c.OnAwake();
            Call(c, "Awake");
            if (c is Behaviour b && b.enabled && c.Live) Call(c, "OnEnable");
        }

        // Runs a change to the hierarchy, then wakes/enables what became live and disables what stopped being live.
        internal static void Refresh(GameObject root, Action change)
        {
            var gos = new List<GameObject>();
            root.Subtree(gos, true);
            var was = new bool[gos.Count];
            for (int i = 0; i < gos.Count; i++) was[i] = gos[i].Live;
            change();
            for (int i = 0; i < gos.Count; i++)
            {
                bool now = gos[i].Live;
                if (now == was[i]) continue;
                foreach (Component c in gos[i].components.ToArray())
                {
                    if (now && !c.awoken) Wake(c);
                    else if (c.awoken && c is Behaviour b && b.enabled) Call(c, now ? "OnEnable" : "OnDisable");
                    if (!now && c is MonoBehaviour mb) mb.routines.Clear();
                }
            }
        }

        internal static void Doom(Object o, float t) => Doomed.Add(new KeyValuePair<Object, double>(o, Now + t));

        private static void EndOfFrame()
        {
            for (int i = 0; i < Doomed.Count; i++)
                if (Doomed[i].Value <= Now + 1e-6)
                {
                    Object o = Doomed[i].Key;
                    Doomed.RemoveAt(i--);
                    DestroyNow(o);
                }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed || o is Transform) return;
            if (o is GameObject g)
            {
                var gos = new List<GameObject>();
                g.Subtree(gos, true);
                foreach (GameObject x in gos)
                    foreach (Component c in x.components.ToArray()) Gone(c);
                g.transform.parent?.children.Remove(g.transform);
                foreach (GameObject x in gos)
                {
                    foreach (Component c in x.components) c.Unregister();
                    x.Unregister();
                }
            }
            else if (o is Component c)
            {
                Gone(c);
                c.gameObject.components.Remove(c);
                c.Unregister();
            }
            else o.Unregister();
        }

        private static void Gone(Component c)
        {
            if (c is MonoBehaviour mb) mb.routines.Clear();
            if (!c.awoken) return;
            if (c is Behaviour b && b.enabled && c.Live) Call(c, "OnDisable");
            Call(c, "OnDestroy");
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.Now;
        /// <summary>
        /// Always 0.02 s, as are fixedDeltaTime and unscaledDeltaTime below, because every frame
        /// moves the clock by Engine.Dt. In the engine, deltaTime and unscaledDeltaTime follow the
        /// real length of each frame.
        /// </summary>
        public static float deltaTime => Engine.Dt;
        public static float fixedDeltaTime => Engine.Dt;
        public static float unscaledDeltaTime => Engine.Dt;
        /// <summary>
        /// This is the same value as time and advances only when a frame is run. In the engine it
        /// counts real seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup => (float)Engine.Now;
        public static int frameCount => Engine.FrameCount;
    }

    public static class Input
    {
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();

        // Host-facing: the key is pressed (down and held) during the next frame only.
        public static void Press(KeyCode key) => _next.Add(key);

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>
        /// Reads the same one-frame set as GetKeyDown, so a key given through Press counts as held
        /// for one frame only. In the engine, GetKey stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => _down.Contains(key);

        internal static void BeginFrame()
        {
            (_down, _next) = (_next, _down);
            _next.Clear();
        }

        internal static void EndFrame() => _down.Clear();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}
