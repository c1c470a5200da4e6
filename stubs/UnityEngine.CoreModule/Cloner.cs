// Stand-in for the copy behind UnityEngine.Object.Instantiate: clones a GameObject hierarchy (or a
// single asset object) and its components' fields. Fields of script types follow Unity's rules
// (public or [SerializeField], not [NonSerialized], not readonly; nested [Serializable] classes,
// arrays and lists copied); fields of the engine's own types (any UnityEngine.* module) are all
// copied. References to objects inside the cloned hierarchy point at their clones; references
// outside stay as they are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies an object the way Instantiate does. Clone passes a GameObject to CloneTree; for a
    /// component it clones the component's whole GameObject and returns that component's copy from
    /// the map; any other object gets one new instance with its fields copied. CloneTree first lets
    /// Build walk the hierarchy, creating each GameObject, Transform and empty component copy and
    /// recording original-to-copy pairs in a map keyed by reference identity. Fields are copied
    /// only after that, so a reference to any part of the tree resolves to its copy. Placement
    /// follows, then behaviours are registered and activation is refreshed on the finished tree,
    /// and FieldsOf caches its field list per type.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, worldSpace, position, rotation);
            if (original is Component comp)
            {
                CloneTree(comp.gameObject, parent, worldSpace, position, rotation, out Dictionary<object, object> map);
                return (Object)map[comp];
            }
            Dictionary<object, object> m = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object clone = (Object)NewInstance(original.GetType());
            m[original] = clone;
            CopyFields(original, clone, m);
            clone.m_Name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            if (clone is ScriptableObject so) Engine.RegisterScriptableObject(so);
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            return CloneTree(original, parent, worldSpace, position, rotation, out _);
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Build(original.transform, null, map, pairs);
            foreach (KeyValuePair<Component, Component> p in pairs)
            {
                CopyFields(p.Key, p.Value, map);
                if (p.Key is Behaviour b) ((Behaviour)p.Value).SetEnabledRaw(b.enabled);
            }
            root.m_Name = original.name + "(Clone)";

            // Placement: given pose; under a parent either the original's local values or (world
            // space) its world pose; without a parent the original's world position and rotation.
            Transform rt = root.transform;
            Transform ot = original.transform;
            rt.SetParentRaw(parent);
            if (position.HasValue)
            {
                rt.SetLocalRaw(ot.localPosition, ot.localRotation, ot.localScale);
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (parent is null || worldSpace)
            {
                Vector3 scale = ot.localScale;
                if (!(parent is null))
                {
                    Vector3 lossy = ot.lossyScale;
                    Vector3 ps = parent.lossyScale;
                    scale = new Vector3(ps.x != 0f ? lossy.x / ps.x : lossy.x, ps.y != 0f ? lossy.y / ps.y : lossy.y, ps.z != 0f ? lossy.z / ps.z : lossy.z);
                }
                rt.SetLocalRaw(Vector3.zero, Quaternion.identity, scale);
                rt.position = ot.position;
                rt.rotation = ot.rotation;
            }
            else
            {
                rt.SetLocalRaw(ot.localPosition, ot.localRotation, ot.localScale);
            }

            // Awake/OnEnable once the whole copy is built and placed, in hierarchy order.
            foreach (KeyValuePair<Component, Component> p in pairs)
            {
                if (p.Value is MonoBehaviour mb) Engine.RegisterBehaviour(mb, false);
            }
            Engine.RefreshActive(root);
            return root;
        }

        private static GameObject Build(Transform src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject so = src.gameObject;
            GameObject dst = new GameObject(true);
            dst.m_Name = so.name;
            dst.layer = so.layer;
            dst.tag = so.tag;
            dst.hideFlags = so.hideFlags;
            dst.m_ActiveSelf = so.m_ActiveSelf;
            Transform t = new Transform();
            dst.SetTransformForClone(t);
            Engine.RegisterGameObject(dst);
            map[so] = dst;
            map[src] = t;
            t.SetParentRaw(parent);
            t.SetLocalRaw(src.localPosition, src.localRotation, src.localScale);
            foreach (Component c in so.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = (Component)NewInstance(c.GetType());
                copy.m_GameObject = dst;
                dst.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.m_Children.ToArray())
            {
                if (!child.m_Destroyed) Build(child, t, map, pairs);
            }
            return dst;
        }

        private static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        /// <summary>The fields a copy carries, for one type and its bases below Object/Component/Behaviour/MonoBehaviour.</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_FieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                bool engine = t.Assembly == s_EngineAssembly || t.Assembly.GetName().Name.StartsWith("UnityEngine.", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine)
                    {
                        if (f.IsInitOnly && (f.FieldType.IsValueType || f.FieldType == typeof(string))) continue;
                        list.Add(f);
                        continue;
                    }
                    // 0x80 is the NotSerialized flag ([NonSerialized]).
                    if (((int)f.Attributes & 0x80) != 0 || f.IsInitOnly || f.IsLiteral) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            FieldInfo[] arr = list.ToArray();
            s_FieldCache[type] = arr;
            return arr;
        }

        /// <summary>Whether Unity would save a field of this type on a script.</summary>
        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericType) return false;
            if (t.Assembly == s_EngineAssembly) return true;
            // Unity wants [Serializable] here; plain data classes of the stand-ins are copied too.
            return t.IsClass || t.IsValueType;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                // A readonly collection of the engine's own types is refilled in place.
                if (f.IsInitOnly)
                {
                    object existing = f.GetValue(dst);
                    object value = f.GetValue(src);
                    if (existing is IDictionary dd && value is IDictionary sd)
                    {
                        dd.Clear();
                        foreach (DictionaryEntry e in sd) dd[e.Key] = CopyValue(e.Value, map);
                    }
                    else if (existing != null && value is IEnumerable items && !(existing is Array))
                    {
                        MethodInfo clear = existing.GetType().GetMethod("Clear", Type.EmptyTypes);
                        MethodInfo add = null;
                        foreach (MethodInfo m in existing.GetType().GetMethods())
                        {
                            if (m.Name == "Add" && m.GetParameters().Length == 1) add = m;
                        }
                        if (clear == null || add == null) continue;
                        clear.Invoke(existing, null);
                        foreach (object item in items) add.Invoke(existing, new[] { CopyValue(item, map) });
                    }
                    continue;
                }
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            // A null field of a plain serializable class stays null in the copy, unlike Unity,
            // whose serializer fills such a field with a new default instance.
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Object o)
            {
                if (map.TryGetValue(o, out object mapped)) return mapped;
                return o;
            }
            if (t.IsValueType) return v;
            if (v is Delegate || v is Type || v is MemberInfo) return v;
            // The map keeps one copy per source object, so two fields sharing a plain class
            // instance still share a single copy; Unity serializes such classes inline, so after
            // its Instantiate they are separate objects.
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array arr)
            {
                if (arr.Rank != 1)
                {
                    Array c = (Array)arr.Clone();
                    map[v] = c;
                    return c;
                }
                Type et = t.GetElementType();
                Array copy = Array.CreateInstance(et, arr.Length);
                map[v] = copy;
                if (et.IsPrimitive || et.IsEnum || (et.IsValueType && !HasReferences(et))) Array.Copy(arr, copy, arr.Length);
                else for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (object item in (IList)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                IDictionary d = (IDictionary)Activator.CreateInstance(t);
                map[v] = d;
                foreach (DictionaryEntry e in dict) d[e.Key] = CopyValue(e.Value, map);
                return d;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
            {
                // Other collections (sets, queues): a shallow copy of the same kind.
                try
                {
                    object c = Activator.CreateInstance(t, v);
                    map[v] = c;
                    return c;
                }
                catch (MissingMethodException)
                {
                    return v;
                }
            }
            if (t.Assembly.GetName().Name == "System.Private.CoreLib") return v;
            // A plain class held by value ([Serializable] script data or the engine's own data).
            object inst = NewInstance(t);
            map[v] = inst;
            CopyFields(v, inst, map);
            return inst;
        }

        private static bool HasReferences(Type valueType)
        {
            foreach (FieldInfo f in valueType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.FieldType.IsValueType) return true;
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && HasReferences(f.FieldType)) return true;
            }
            return false;
        }
    }
}
