// Stand-in for Unity's Object.Instantiate: deep copy of a GameObject tree (references inside it remapped) or of an asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, false);
        }

        // Keeps the original's local position, rotation and scale under the new parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (T)Cloner.CloneAsset(original);
            Transform st = src.transform;
            return Cloner.CloneTree(original, parent, instantiateInWorldSpace ? st.position : st.localPosition,
                instantiateInWorldSpace ? st.rotation : st.localRotation, instantiateInWorldSpace);
        }

        // World position and rotation; local scale kept as the original's.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return (T)Cloner.CloneAsset(original);
            return Cloner.CloneTree(original, parent, position, rotation, true);
        }
    }

    internal static partial class Cloner
    {
        // Per type: the instance fields (whole hierarchy) that may hold references.
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();

        private sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        private static readonly MethodInfo s_MemberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object ShallowCopy(object o) { return s_MemberwiseClone.Invoke(o, null); }

        internal static T CloneTree<T>(T original, Transform parent, Vector3 pos, Quaternion rot, bool world) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(RefEq.Instance);
            var copies = new List<Object>();
            GameObject root = CopyStructure(src, map, copies);

            // Every copied object's fields: references into the tree go to the copies.
            foreach (Object o in copies) RemapFields(o, map);

            root.name = src.name + "(Clone)";
            Transform rt = root.transform;
            rt.m_Parent = null;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (world)
            {
                rt.position = pos;
                rt.rotation = rot;
            }
            else
            {
                rt.m_LocalPosition = pos;
                rt.m_LocalRotation = rot;
            }

            // Awake (and OnEnable) on the copies once the whole tree exists.
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return (T)map[original];
        }

        private static GameObject CopyStructure(GameObject src, Dictionary<object, object> map, List<Object> copies)
        {
            // Unity copies objects through its serializer, so in its clone the fields it does not
            // serialize (private ones without SerializeField, dictionaries, delegates) keep their
            // initial values. This stub copies every field and deep-copies lists, arrays,
            // dictionaries and plain objects into the clone.
            var go = (GameObject)ShallowCopy(src);
            go.NewInstanceId();
            go.m_Destroyed = false;
            go.m_DontDestroyOnLoad = false;
            go.m_Components = new List<Component>();
            map[src] = go;
            copies.Add(go);
            GameObject.s_All.Add(go);
            foreach (Component c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)ShallowCopy(c);
                cc.NewInstanceId();
                cc.m_GameObject = go;
                go.m_Components.Add(cc);
                map[c] = cc;
                copies.Add(cc);
                if (cc is MonoBehaviour mb)
                {
                    mb.m_Awoken = mb.m_Started = false;
                    mb.m_Coroutines = null;
                    MonoBehaviour.s_All.Add(mb);
                }
            }
            Transform t = go.transform;
            t.m_Children = new List<Transform>();
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cg = CopyStructure(child.m_GameObject, map, copies);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }

        // A copy of a non-GameObject asset (ScriptableObject, Mesh, Material...): lists and plain objects cloned.
        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)ShallowCopy(original);
            copy.NewInstanceId();
            copy.m_Destroyed = false;
            var map = new Dictionary<object, object>(RefEq.Instance) { [original] = copy };
            RemapFields(copy, map);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject)
            {
                Messages.Call(copy, "Awake");
                Messages.Call(copy, "OnEnable");
            }
            return copy;
        }

        private static void RemapFields(object o, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(o.GetType()))
            {
                object v = f.GetValue(o);
                object nv = CloneValue(v, map);
                if (!ReferenceEquals(v, nv) || f.FieldType.IsValueType) f.SetValue(o, nv);
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || !HasRefs(t)) return v;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : v;
            if (v is Delegate || v is Type || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                // Boxed copy: fix its fields in place.
                object box = RuntimeHelpers.GetObjectValue(v);
                RemapFields(box, map);
                return box;
            }
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (a.Rank == 1)
                    for (int i = 0; i < na.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = nl;
                foreach (object e in src) nl.Add(CloneValue(e, map));
                return nl;
            }
            if (v is IDictionary dict && t.IsGenericType && IsFramework(t))
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                map[v] = nd;
                foreach (DictionaryEntry e in dict) nd[CloneValue(e.Key, map)] = CloneValue(e.Value, map);
                return nd;
            }
            // Plain data classes are copied; framework objects (sets, streams) and closures stay shared.
            if (IsFramework(t) || t.IsDefined(typeof(CompilerGeneratedAttribute), false)) return v;
            object copy = ShallowCopy(v);
            map[v] = copy;
            RemapFields(copy, map);
            return copy;
        }

        private static bool IsFramework(Type t)
        {
            string asm = t.Assembly.GetName().Name;
            return asm == "System.Private.CoreLib" || asm.StartsWith("System.", StringComparison.Ordinal)
                || asm.StartsWith("Microsoft.", StringComparison.Ordinal) || asm == "netstandard" || asm == "mscorlib";
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NoCopyAttribute), false)) continue;
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || (ft.IsValueType && !HasRefs(ft))) continue;
                    list.Add(f);
                }
            }
            fs = list.ToArray();
            s_Fields[type] = fs;
            return fs;
        }

        // Whether a type can hold references (structs made only of plain values cannot).
        private static bool HasRefs(Type t)
        {
            if (!t.IsValueType) return true;
            if (t.IsPrimitive || t.IsEnum) return false;
            if (s_HasRefs.TryGetValue(t, out bool r)) return r;
            s_HasRefs[t] = false; // guards recursion
            r = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (HasRefs(f.FieldType)) { r = true; break; }
            s_HasRefs[t] = r;
            return r;
        }
    }
}
