// Stand-in for the Unity engine's player loop and scene handling (stand-in only: Unity has no such
// class). Calls Awake, Start, Update, LateUpdate and OnDestroy by name, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Frames advance only when Frame or Run is called, and each uses the given fixed delta rather
    /// than measured time, so Time.time is a sum of those deltas. FixedUpdate, OnEnable, OnDisable
    /// and OnApplicationQuit are never sent, although Unity sends them. Destroys are queued and
    /// carried out at the end of a frame or a scene change.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> Components = new();
        private static readonly List<GameObject> Objects = new();
        private static readonly HashSet<GameObject> Kept = new();
        private static readonly List<(Object obj, float at)> Timed = new();
        private static readonly List<Object> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>One frame: Start for new behaviours, then Update, LateUpdate, and due destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            var now = Components.OfType<MonoBehaviour>().ToList();
            foreach (var b in now)
                if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in now) if (Runs(b) && b.started) Send(b, "Update");
            foreach (var b in now) if (Runs(b) && b.started) Send(b, "LateUpdate");
            foreach (var (obj, at) in Timed.Where(x => x.at <= Time.time).ToList())
            {
                Timed.Remove((obj, at));
                Destroy(obj);
            }
            Flush();
        }

        /// <summary>Frames of dt for the given seconds.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (int i = 0, n = Mathf.RoundToInt(seconds / dt); i < n; i++) Frame(dt);
        }

        /// <summary>Leaving a scene destroys every object but those kept with DontDestroyOnLoad.</summary>
        public static void LeaveScene()
        {
            foreach (var go in Objects.Where(g => g.transform.parent == null && !Kept.Contains(g)).ToList()) Destroy(go);
            Flush();
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Keep(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) Kept.Add(go.transform.root.gameObject);
        }

        internal static void Add(GameObject root)
        {
            var all = root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (var go in all)
            {
                go.live = true;
                Objects.Add(go);
                foreach (var c in go.components) Components.Add(c);
            }
            if (root.activeInHierarchy) AwakeTree(root);
        }

        internal static void Register(Component c, bool awake)
        {
            Components.Add(c);
            if (awake && c is MonoBehaviour m) { m.awoken = true; Send(m, "Awake"); }
        }

        internal static void AwakeTree(GameObject root)
        {
            foreach (var m in root.GetComponentsInChildren<MonoBehaviour>().Where(m => !m.awoken).ToList())
            {
                m.awoken = true;
                Send(m, "Awake");
            }
        }

        internal static void Destroy(Object o, float t)
        {
            if (o is null) return;
            if (t > 0f) Timed.Add((o, Time.time + t));
            else Destroy(o);
        }

        private static void Destroy(Object o)
        {
            if (!Doomed.Contains(o)) Doomed.Add(o);
        }

        private static void Flush()
        {
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                if (o.destroyed) continue;
                if (o is GameObject go)
                {
                    go.transform.Detach();
                    foreach (var g in go.GetComponentsInChildren<Transform>(true).Select(x => x.gameObject).ToList()) Remove(g);
                }
                else if (o is Component c && c is not Transform)
                {
                    c.gameObject.components.Remove(c);
                    Kill(c);
                }
                else o.destroyed = true;
            }
        }

        private static void Remove(GameObject go)
        {
            foreach (var c in go.components.ToList()) Kill(c);
            go.destroyed = true;
            Objects.Remove(go);
            Kept.Remove(go);
        }

        private static void Kill(Component c)
        {
            if (c is MonoBehaviour { awoken: true } m) Send(m, "OnDestroy");
            c.destroyed = true;
            Components.Remove(c);
        }

        /// <summary>Calls an engine message by name, private ones and base classes' included.</summary>
        private static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{b.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}
