// Stand-in for the engine (Unity): Object with its lifetime (destroyed objects equal null), Instantiate, the
// object finders, ScriptableObject, and the small static services (Time, Screen, Debug, LayerMask).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, by id, so the finders see them in creation order.
        private static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static int nextId;
        private int id;
        private string objName = "";
        internal bool dead;

        public Object()
        {
            id = ++nextId;
            live.Add(id, this);
        }

        public string name
        {
            get => this is Component c ? c.gameObject.name : objName;
            set { if (this is Component c) c.gameObject.name = value; else objName = value ?? ""; }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => (other == null || other is Object) && Same(this, other as Object);

        // As the engine: a destroyed object equals null.
        private static bool Same(Object a, Object b)
        {
            if ((object)a == null) return (object)b == null || b.dead;
            if ((object)b == null) return a.dead;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !Same(o, null);

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => Forget();

        internal void Forget()
        {
            dead = true;
            live.Remove(id);
        }

        internal static void FlushDestroys()
        {
            var now = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in now) DestroyImmediate(o);
        }

        /// <summary>
        /// Does nothing here, as there are no scene loads; Unity moves the object's root to a scene
        /// that outlives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static T[] Live<T>() => live.Values.OfType<T>().ToArray();

        // Components and GameObjects count only while active in the hierarchy unless includeInactive.
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Live<T>().Where(o => includeInactive || !(Owner(o) is GameObject g) || g.activeInHierarchy).ToArray();

        private static GameObject Owner(Object o) => o is Component c ? c.gameObject : o as GameObject;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // A GameObject or component copies the whole tree under the object; references inside the tree point at
        // the copies. The copy keeps its local placement under the new parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var srcGo = Owner(original);
            if (srcGo == null)
            {
                // A shallow copy: reference fields such as lists stay shared with the original,
                // whereas Unity gives the copy its own serialized data.
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId;
                copy.dead = false;
                live.Add(copy.id, copy);
                copy.objName = original.objName + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.transform.Link(parent);
            root.Refresh();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.activeSelf, src.layer);
            map[src] = go;
            foreach (var c in src.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children) CloneTree(child.gameObject, map).transform.Link(go.transform);
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Instance fields up the type hierarchy, but not the engine's bookkeeping (marked [NonSerialized]).
        private static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            var type = src.GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                // Every field not marked [NonSerialized] is copied, private ones included; Unity
                // copies only serialized fields (public or [SerializeField]) and leaves the rest
                // at their initial values.
                for (var t = type; t != typeof(Object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized));
                fieldCache[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                var v = f.GetValue(src);
                // Other values are copied by reference, so a list, array or [Serializable] class
                // is shared by original and copy and engine objects inside it are not remapped,
                // unlike Unity.
                if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                else if (v is UnityEventBase e) v = e.Copy();
                f.SetValue(dst, v);
            }
        }

        // Calls an engine message (Awake, Update...) declared on the object's type or a base type, as the
        // engine does; an exception is logged, not thrown.
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Object target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Resources
    {
        // Every live object, inactive ones and ScriptableObjects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Send(so, "Awake");
            Send(so, "OnEnable");
            return so;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public struct LayerMask
    {
        // The engine's built-in layers; the game's own layers are not known here.
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);
    }
}
