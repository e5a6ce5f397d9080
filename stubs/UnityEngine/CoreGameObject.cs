// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour (messages, activation, lookups).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        // Every live GameObject, in creation order.
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        [NoCopy] internal List<Component> m_Components = new List<Component>();
        [NoCopy] internal bool m_DontDestroyOnLoad;
        internal bool m_ActiveSelf = true;
        public int layer;
        /// <summary>
        /// Unity throws when a tag that is not defined in the project is assigned; this stub
        /// accepts any string, and CompareTag here is a plain string comparison.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool parentActive = transform.m_Parent == null || transform.m_Parent.m_GameObject.activeInHierarchy;
            if (!value && parentActive) Lifecycle.Deactivate(this);
            m_ActiveSelf = value;
            if (value && parentActive) Lifecycle.Activate(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            if (c is Transform nt)
            {
                // A Transform subclass (RectTransform) replaces the plain Transform in place.
                transform.ReplaceWith(nt);
                m_Components[0] = nt;
                return nt;
            }
            m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.s_All.Add(mb);
                if (activeInHierarchy) Lifecycle.Awaken(mb);
            }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Depth-first, this object first; inactive objects are skipped unless includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.m_GameObject.m_ActiveSelf) return;
            foreach (Component c in t.m_GameObject.m_Components)
                if (c is T x && !c.m_Destroyed) list.Add(x);
            foreach (Transform child in t.m_Children) Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) list.AddRange(t.m_GameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// Unity treats a name that contains '/' as a path through the hierarchy; this stub only
        /// compares whole object names, so a path finds nothing unless some active object is named
        /// exactly that.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_All)
                if (!go.m_Destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Transform t = transform;
            if (t.m_Parent != null)
            {
                t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
            }
            if (activeInHierarchy) Lifecycle.Deactivate(this);
            DestroyTree(this);
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            for (int i = go.m_Components.Count - 1; i >= 0; i--)
                go.m_Components[i].DestroyComponent(false);
            go.m_Destroyed = true;
            s_All.Remove(go);
        }
    }

    public partial class Component : Object
    {
        [NoCopy] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return m_GameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return m_GameObject.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            DestroyComponent(true);
        }

        // Disables and destroys this component; detach = remove from its GameObject's list.
        internal void DestroyComponent(bool detach)
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) Lifecycle.Destroyed(mb, detach && m_GameObject.activeInHierarchy);
            m_Destroyed = true;
            if (detach) m_GameObject.m_Components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.m_Awoken && !m_Destroyed && m_GameObject.activeInHierarchy)
                    Messages.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy
            && (!(this is MonoBehaviour mb) || mb.m_Awoken);
    }

    public partial class MonoBehaviour : Behaviour
    {
        // Every live MonoBehaviour, in creation order.
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();

        [NoCopy] internal bool m_Awoken, m_Started;
        [NoCopy] internal List<Coroutine> m_Coroutines;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            co.Step(); // runs at once up to its first yield
            return co;
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (Coroutine c in m_Coroutines) c.Stop();
            m_Coroutines.Clear();
        }
    }

    // Calls message methods (Awake, Update, ...) by name, private ones included; logs exceptions.
    internal static partial class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (s_Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_Cache[(type, message)] = m;
            return m;
        }

        // Returns the method's result (a coroutine for an IEnumerator Start), null on failure.
        internal static object Call(object target, string message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }
    }

    // Awake/OnEnable/OnDisable/OnDestroy bookkeeping.
    internal static partial class Lifecycle
    {
        internal static void Awaken(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Call(mb, "Awake");
            }
            if (mb.enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Messages.Call(mb, "OnEnable");
        }

        // go has just become active in the hierarchy.
        internal static void Activate(GameObject go)
        {
            if (!go.m_ActiveSelf || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) Awaken(mb);
            foreach (Transform child in go.transform.m_Children.ToArray()) Activate(child.m_GameObject);
        }

        // go is about to become inactive in the hierarchy.
        internal static void Deactivate(GameObject go)
        {
            if (!go.m_ActiveSelf) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken && mb.enabled) Messages.Call(mb, "OnDisable");
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray()) Deactivate(child.m_GameObject);
        }

        internal static void Destroyed(MonoBehaviour mb, bool wasActive)
        {
            mb.StopAllCoroutines();
            if (mb.m_Awoken)
            {
                if (wasActive && mb.enabled) Messages.Call(mb, "OnDisable");
                Messages.Call(mb, "OnDestroy");
            }
            MonoBehaviour.s_All.Remove(mb);
        }
    }
}
