// Stand-in for the engine (Unity): GameObject, components, the MonoBehaviour life cycle, coroutines, and the
// stand-in-only Engine the host calls to run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] private bool active = true;
        [NonSerialized] private int layerIndex;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // For Instantiate: the copy gets its components from the original.
        internal GameObject(string name, bool active, int layer)
        {
            this.name = name;
            this.active = active;
            layerIndex = layer;
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get => layerIndex; set => layerIndex = value; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            var p = transform.parent;
            if (p == null || p.gameObject.activeInHierarchy) Refresh();
        }

        // Brings every behaviour under this object up to date with its active/enabled state
        // (Awake, OnEnable, OnDisable).
        internal void Refresh()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (var t in transform.children.ToArray())
                if (t.gameObject.active) t.gameObject.Refresh();
        }

        private Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(transform) ? transform : ReplaceTransform(type);
            var c = Attach((Component)Activator.CreateInstance(type, true));
            c.Refresh();
            return c;
        }

        // Adding a RectTransform swaps out the plain Transform, keeping its place and local values.
        private Transform ReplaceTransform(Type type)
        {
            var old = transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.go = this;
            components[0] = t;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            var p = old.parent;
            if (p != null) p.children[p.children.IndexOf(old)] = t;
            t.parentLink = p;
            foreach (var child in old.children) { child.parentLink = t; t.children.Add(child); }
            old.Forget();
            return t;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first. As the engine's docs say, this object is always searched and, without
        // includeInactive, only the active children below it.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (var t in transform.children)
                if (includeInactive || t.gameObject.active) t.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // An active object by name or by a path of names ("a/b"; a leading '/' means from the root).
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            return Live<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.Matches(parts));
        }

        private bool Matches(string[] parts)
        {
            var t = transform;
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                if (i == 0 && parts[0].Length == 0) return t == null;
                if (t == null || t.name != parts[i]) return false;
                t = t.parent;
            }
            return true;
        }

        internal override void DestroyNow()
        {
            foreach (var t in transform.children.ToArray()) t.gameObject.DestroyNow();
            foreach (var c in components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            transform.Link(null);
            transform.Forget();
            Forget();
        }
    }

    /// <summary>
    /// Only the one-type form exists here; Unity's attribute also takes two or three types, kept in
    /// m_Type1 and m_Type2.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        internal virtual void Refresh() { }

        internal override void DestroyNow()
        {
            go.components.Remove(this);
            Forget();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledFlag && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool awoken, onEnabled;
        [NonSerialized] internal bool started;

        // Awake once the object is first active; OnEnable/OnDisable whenever active-and-enabled flips;
        // coroutines stop when the object goes inactive.
        internal override void Refresh()
        {
            if (dead) return;
            if (!awoken && go.activeInHierarchy)
            {
                awoken = true;
                Send(this, "Awake");
            }
            if (dead || !awoken) return;
            var want = isActiveAndEnabled;
            if (want != onEnabled)
            {
                onEnabled = want;
                Send(this, want ? "OnEnable" : "OnDisable");
            }
            if (!go.activeInHierarchy) StopAllCoroutines();
        }

        internal override void DestroyNow()
        {
            if (onEnabled)
            {
                onEnabled = false;
                Send(this, "OnDisable");
            }
            StopAllCoroutines();
            if (awoken) Send(this, "OnDestroy");
            base.DestroyNow();
        }

        // Runs to the first yield at once, as the engine does; fails on an inactive object.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, routine = routine };
            Engine.routines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            if (Engine.routines.Count == 0) return;
            foreach (var c in Engine.routines.ToArray())
                if (c.owner == this) c.Stop();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool endOfFrame, done;
        internal int frame;

        // Advances to the next yield: null (or anything else) waits for the next frame, WaitForEndOfFrame for
        // the end of this one.
        internal void Step()
        {
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) Stop();
            if (done) return;
            // Unlike Unity, a yielded Coroutine, WaitForSeconds or other instruction is not waited
            // on: the routine simply resumes on the next frame.
            endOfFrame = routine.Current is WaitForEndOfFrame;
            frame = Time.frameCount + (endOfFrame && !Engine.inEndOfFrame ? 0 : 1);
        }

        internal void Stop()
        {
            done = true;
            Engine.routines.Remove(this);
        }
    }

    // Stand-in only: the host runs the engine's frames through this; src/ never calls it.
    public static class Engine
    {
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static bool inEndOfFrame;

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // There is no Time.timeScale here, so deltaTime always equals the unscaled step,
            // whereas Unity scales deltaTime by it.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            InputSystem.InputSystem.Update();
            var all = Object.Live<MonoBehaviour>();
            foreach (var b in all)
            {
                if (b.dead || b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Object.Send(b, "Start");
            }
            // Only Start and Update are sent; Unity also runs FixedUpdate and LateUpdate, which
            // never run here.
            foreach (var b in all)
                if (!b.dead && b.started && b.isActiveAndEnabled) Object.Send(b, "Update");
            Resume(false);
            inEndOfFrame = true;
            Resume(true);
            inEndOfFrame = false;
            Object.FlushDestroys();
        }

        private static void Resume(bool endOfFrame)
        {
            foreach (var c in routines.ToArray())
                if (!c.done && c.endOfFrame == endOfFrame && c.frame <= Time.frameCount) c.Step();
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
