// Stand-in for the Unity engine: Instantiate's cloning (GameObject hierarchies with serialized fields, ScriptableObjects, other Objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

        sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldStays, position, rotation);
                case Component c:
                    CloneHierarchy(c.m_GameObject, parent, worldStays, position, rotation, c, out var mapped);
                    return mapped;
                case ScriptableObject so:
                {
                    var map = new Dictionary<Object, Object>(new RefEq());
                    var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    CopyFields(so, copy, map, 0);
                    copy.hideFlags = so.hideFlags;
                    copy.name = so.name + "(Clone)";
                    Host.ScriptableObjectCreated(copy);
                    return copy;
                }
                default:
                {
                    var copy = (Object)s_MemberwiseClone.Invoke(original, null);
                    copy.m_Destroyed = false;
                    Host.Register(copy);
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
            => CloneHierarchy(src, parent, worldStays, position, rotation, null, out _);

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation,
                                         Component wanted, out Object wantedClone)
        {
            var map = new Dictionary<Object, Object>(new RefEq());
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = Build(src, map, pairs);

            foreach (var kv in pairs) CopyComponent(kv.Key, kv.Value, map);

            root.name = src.name + "(Clone)";
            var rt = root.m_Transform;
            Vector3 wp = src.m_Transform.position;
            Quaternion wr = src.m_Transform.rotation;
            Vector3 ws = src.m_Transform.lossyScale;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
            else if (parent == null) { rt.localPosition = wp; rt.localRotation = wr; rt.localScale = ws; }
            else if (worldStays)
            {
                rt.position = wp;
                rt.rotation = wr;
                var ps = parent.lossyScale;
                rt.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
            }

            if (root.activeInHierarchy) Host.HierarchyActiveChanged(root, true);
            wantedClone = wanted != null && map.TryGetValue(wanted, out var w) ? w : root;
            return root;
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.name, true)
            {
                m_ActiveSelf = src.m_ActiveSelf,
                layer = src.layer,
                tag = src.tag,
                isStatic = src.isStatic,
                hideFlags = src.hideFlags
            };
            map[src] = dst;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.AttachRaw(cc);
                cc.hideFlags = c.hideFlags;
                map[c] = cc;
                if (c is Transform st) ((Transform)cc).CopyLocal(st);
                if (c is Behaviour sb) ((Behaviour)cc).m_Enabled = sb.m_Enabled;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cg = Build(child.m_GameObject, map, pairs);
                cg.m_Transform.m_Parent = dst.m_Transform;
                dst.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return dst;
        }

        static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            CopyFields(src, dst, map, 0);
        }

        // Fields the serializer carries for a type: engine types (this assembly) keep all their state,
        // script types their public and [SerializeField] fields; the stand-in's own bases are skipped.
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_FieldCache)
            {
                if (s_FieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Transform)
                        || t == typeof(ScriptableObject) || t == typeof(Object)) break;
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    foreach (var f in t.GetFields(Fields))
                    {
                        if (f.IsLiteral || f.IsStatic) continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType) && !engine) continue;
                        if (!engine)
                        {
                            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        }
                        list.Add(f);
                    }
                }
                var arr = list.ToArray();
                s_FieldCache[type] = arr;
                return arr;
            }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static bool IsPlainSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null array, List or [Serializable] class field stays null in the clone here.
            // Unity's serializer gives such script fields an empty or newly constructed value
            // instead.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var clone) ? clone : o;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly) return value;
            if (value is Array arr && arr.Rank == 1)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, src.Count);
                foreach (var e in src) copy.Add(CopyValue(e, map, depth));
                return copy;
            }
            if (depth < 10 && IsPlainSerializable(type) && !(value is Delegate))
            {
                object copy = type.IsValueType ? value : (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type));
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            // A value that is not engine-defined, primitive, string, one-dimensional array, List
            // or [Serializable] (a Dictionary, for example), or one nested ten levels deep, is
            // returned as the same instance here. Clone and original then share it. Unity does not
            // serialize such values, so its clone keeps what the field initializer set.
            return value;
        }
    }
}
