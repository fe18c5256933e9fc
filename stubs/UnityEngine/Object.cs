// Stand-in for the Unity engine: objects, game objects, components and their hierarchy.
// Nothing is rendered; lifetimes, components, cloning and the scene search happen for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order: the scene and the loaded assets.
        internal static readonly List<Object> s_live = new List<Object>();
        static readonly List<Object> s_destroyAtEndOfFrame = new List<Object>();
        internal bool m_destroyed;

        public Object() { s_live.Add(this); }

        public string name { get; set; } = "";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) =>
            a is null ? b is null || b.m_destroyed : b is null ? a.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Here Equals compares references only, so a destroyed object does not equal null; Unity's
        /// Equals treats it as null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (!(obj is null)) s_destroyAtEndOfFrame.Add(obj);
        }

        /// <summary>
        /// No OnDisable or OnDestroy is called here; Unity calls them on the destroyed behaviours.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) DestroyImmediate(child.gameObject);
                foreach (var c in go.m_components) c.m_destroyed = true;
                go.transform.SetParent(null, true);
            }
            else if (obj is Component c) c.gameObject.m_components.Remove(c);
        }

        internal static void EndOfFrame()
        {
            var pending = s_destroyAtEndOfFrame.ToList();
            s_destroyAtEndOfFrame.Clear();
            foreach (var obj in pending) DestroyImmediate(obj);
            s_live.RemoveAll(o => o.m_destroyed);
        }

        /// <summary>
        /// Fields are copied by MemberwiseClone, so lists and other plain references are shared
        /// with the original; Unity copies only serialized data and gives the clone its own lists.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = Copy(original, copies);
            // References that pointed inside the copied hierarchy now point at the copies.
            foreach (var c in copies.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && copies.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                        // Listeners added at run time are not part of a clone.
                        else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            copy.WakeUp();
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            var go = new GameObject() { name = original.name, layer = original.layer, m_active = original.m_active };
            copies[original] = go;
            foreach (var c in original.m_components)
            {
                var cc = (Component)c.MemberwiseClone();
                s_live.Add(cc);
                cc.gameObject = go;
                if (cc is MonoBehaviour mb) mb.m_awake = false;
                go.m_components.Add(cc);
                copies[c] = cc;
            }
            go.transform = (Transform)go.m_components[0];
            go.transform.m_parent = null;
            go.transform.m_children = new List<Transform>();
            foreach (var child in original.transform.m_children)
                Copy(child.gameObject, copies).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// sortMode is ignored; results always come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            s_live.OfType<T>().Where(o => !o.m_destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        internal GameObject() { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            foreach (var type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            // Only Awake is sent here; Unity also calls OnEnable and OnDisable.
            WakeUp();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        // Awake runs once, the first time a behaviour's object is active in the hierarchy.
        internal void WakeUp()
        {
            if (!activeInHierarchy) return;
            foreach (var mb in m_components.OfType<MonoBehaviour>().ToList()) mb.Wake();
            foreach (var child in transform.m_children.ToList()) child.gameObject.WakeUp();
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (var child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here, while Unity's default skips them.
            for (var t = transform; !(t is null); t = t.m_parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored and positions are plain stored values, so a child never
        /// moves with its parent here, unlike in Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Origin 0,0 and sizeDelta here; Unity derives the rect from the anchors, the parent's
        /// size and the pivot.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake;

        internal void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Call("Awake");
        }

        // The engine calls Awake, Update and OnGUI by name, whatever their access.
        internal void Call(string method)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // An exception from the called method escapes RunFrame here; Unity logs it and
                // goes on with the frame.
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => new Coroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();
        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        double m_resumeAt;
        int m_yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
            // Runs up to its first yield at once, as the engine does.
            if (!Step()) s_running.Add(this);
        }

        // Runs until the next yield; true once the routine has ended.
        bool Step()
        {
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { m_stack.Push(inner); continue; }
                // Whatever it yields, it resumes no sooner than the next frame.
                m_yieldFrame = Time.frameCount;
                // A yielded Coroutine waits just one frame here; Unity waits until that coroutine
                // ends.
                m_resumeAt = top.Current is WaitForSeconds w ? Time.s_time + w.m_seconds : Time.s_time;
                return false;
            }
            return true;
        }

        internal static void StepAll()
        {
            foreach (var c in s_running.ToList())
            {
                // Here a coroutine stops only when its owner is destroyed; Unity also stops it
                // when the owner's object is deactivated.
                if (c.m_owner == null) s_running.Remove(c);
                else if (Time.frameCount > c.m_yieldFrame && Time.s_time >= c.m_resumeAt - 1e-6 && c.Step()) s_running.Remove(c);
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();
    }
}
