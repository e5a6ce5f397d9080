// Stand-in for Unity's Object lifetime (==null after Destroy, deferred destroy), ScriptableObject, HideFlags, Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    // Core fields marked with this are not copied by Instantiate (they are reset).
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCopyAttribute : Attribute
    {
    }

    public partial class Object
    {
        private static int s_NextId;
        private static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();

        [NoCopy] private int m_InstanceId = ++s_NextId;
        [NoCopy] internal bool m_Destroyed;
        private string m_Name = "";
        public HideFlags hideFlags;

        public string name
        {
            get { return this is Component c && c.m_GameObject is GameObject go ? go.m_Name : m_Name; }
            set
            {
                if (this is Component c && c.m_GameObject is GameObject go) go.m_Name = value;
                else m_Name = value;
            }
        }

        internal void NewInstanceId() { m_InstanceId = ++s_NextId; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
            if (an && bn) return true;
            if (bn) return a.m_Destroyed;
            if (an) return b.m_Destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() { return m_InstanceId; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Destroyed at the end of the frame, or t seconds of game time later.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            s_PendingDestroy.Add((obj, Time.time + MathF.Max(0f, t)));
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub. Unity refuses to destroy an asset and
        /// logs an error unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        // Called by the host at the end of a frame.
        internal static void FlushDestroyed()
        {
            if (s_PendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_PendingDestroy[i].due <= Time.time)
                {
                    due.Add(s_PendingDestroy[i].obj);
                    s_PendingDestroy.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--)
                if (due[i] != null) due[i].DestroyNow();
        }

        // Plain assets are only marked; GameObjects and Components override this.
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object, this stub marks the root of its hierarchy. Unity honours
            // DontDestroyOnLoad only for a root GameObject or a component on one, and warns
            // otherwise.
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }

        // Components on active GameObjects (or all with includeInactive), or GameObjects themselves.
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.s_All)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_Components)
                    if (c is T t && !c.m_Destroyed) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Messages.Call(this, "OnDisable");
            Messages.Call(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public static partial class Debug
    {
        /// <summary>
        /// In this stub, messages go to the process console and standard error rather than to
        /// Unity's log and Console window, and carry no stack trace or context object.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }
}
