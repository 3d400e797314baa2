// Stand-in for the Unity engine (UnityEngine): objects, Unity's null, Instantiate and Destroy.
// A plain replacement written for this project, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        // Unity's null: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void DontDestroyOnLoad(Object o) => Engine.Keep(o);
        public static void Destroy(Object o, float t = 0f) => Engine.Destroy(o, t);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Components.OfType<T>().Where(c => !c.destroyed && (c as Component).gameObject.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            return Clone(original, parent, t => t.SetPositionAndRotation(position, rotation));
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace = false) where T : Object
        {
            Transform src = original is GameObject g ? g.transform : (original as Component)?.transform;
            return Clone(original, parent, t =>
            {
                if (instantiateInWorldSpace && src != null) t.SetPositionAndRotation(src.position, src.rotation);
            });
        }

        private static T Clone<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            // Assets are copied field by field with MemberwiseClone, so arrays, lists and
            // referenced objects stay shared with the original, unlike Unity's Instantiate, which
            // copies serialized data.
            if (original is not GameObject && original is not Component)
            {
                // A ScriptableObject or other asset: a copy of its fields.
                var o = (Object)original.MemberwiseClone();
                o.name = original.name + "(Clone)";
                return (T)o;
            }
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            root.transform.SetParent(parent, false);
            place(root.transform);
            Engine.Add(root);
            return original is GameObject ? (T)(object)root : (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            go.SetActiveQuiet(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
                if (c is not Transform)
                {
                    var copy = (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(c.GetType());
                    copy.gameObject = go;
                    go.components.Add(copy);
                    map[c] = copy;
                }
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        // Fields copied; references into the cloned hierarchy point at the clones; plain
        // [Serializable] class values and lists copied, not shared.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, including private and non-serialized ones and
            // dictionaries, whereas Unity copies only serialized fields and leaves the rest at
            // their defaults.
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            if (to is MonoBehaviour m) m.awoken = m.started = false;
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string or Delegate: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IDictionary d when v.GetType().IsGenericType:
                    var dict = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry e in d) dict[e.Key] = Remap(e.Value, map);
                    return dict;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Remap(e, map));
                    return list;
            }
            var type = v.GetType();
            return !type.IsValueType && type.Attributes.HasFlag(TypeAttributes.Serializable) ? MemberwiseCopy(v) : v;
        }

        private static readonly MethodInfo Memberwise =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object v) => Memberwise.Invoke(v, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Every error logged, oldest first (stand-in only).</summary>
        public static readonly List<string> Errors = new();
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogError(object m)
        {
            Errors.Add(m?.ToString());
            Console.WriteLine(m);
        }
    }
}
