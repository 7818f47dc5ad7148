// Stand-in for the Unity engine: what Object.Instantiate does (clone a hierarchy, copy fields, remap inner references).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (parent is not null && !parent) parent = null;
            if (original is GameObject || original is Component)
                return CloneHierarchy(original, parent, worldPositionStays, position, rotation);
            return CloneAsset(original);
        }

        static Object CloneHierarchy(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var srcRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = CloneObject(srcRoot, null, map, pairs);
            root.name = srcRoot.name + "(Clone)";

            foreach (var (src, dst) in pairs)
            {
                CopyFields(src, dst, map);
                if (src is Behaviour sb && dst is Behaviour db) db.m_Enabled = sb.m_Enabled;
            }

            var t = root.transform;
            var srcT = srcRoot.transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldPositionStays)
            {
                t.position = srcT.position;
                t.rotation = srcT.rotation;
                Vector3 world = srcT.lossyScale, ps = parent != null ? parent.lossyScale : Vector3.one;
                t.m_LocalScale = new Vector3(Div(world.x, ps.x), Div(world.y, ps.y), Div(world.z, ps.z));
            }

            EngineHost.RefreshTree(root);
            return (Object)map[original];
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        static GameObject CloneObject(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform.GetType());
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;

            var t = go.transform;
            var st = src.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            pairs.Add((st, t));
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }

            foreach (var c in src.m_Components.ToArray())
            {
                if (c.m_Destroyed || c is Transform) continue;
                var d = go.AddComponentSilently(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in st.m_Children.ToArray())
                if (!child.m_Destroyed) CloneObject(child.m_GameObject, t, map, pairs);
            return go;
        }

        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            Object clone;
            try { clone = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException)
            {
                clone = (Object)RuntimeHelpers.GetUninitializedObject(type);
                clone.m_InstanceID = Object.NewId();
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = clone };
            CopyFields(original, clone, map);
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            if (clone is ScriptableObject)
            {
                EngineHost.Send(clone, "Awake");
                EngineHost.Send(clone, "OnEnable");
            }
            return clone;
        }

        /// <summary>The engine's own bookkeeping lives in these types; their fields are not copied.</summary>
        static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) ||
            t == typeof(Transform) || t == typeof(ScriptableObject);

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && !IsEngineBase(t) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Fields))
                {
                    // Every instance field is copied here, private ones included, unless it is
                    // readonly, const or marked [NonSerialized]. Unity's Instantiate copies only
                    // serialized fields (public or [SerializeField]), so in Unity a private
                    // unmarked field on the clone starts at its default instead of the source's
                    // value.
                    if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    object value = f.GetValue(src);
                    if (TryCopyValue(value, map, depth, out var copy)) f.SetValue(dst, copy);
                }
            }
        }

        /// <summary>
        /// The clone's value for a field: engine objects inside the cloned hierarchy map to their clones, arrays and
        /// lists are copied, serializable plain classes are copied, other collections keep the new object's own value.
        /// </summary>
        static bool TryCopyValue(object value, Dictionary<object, object> map, int depth, out object copy)
        {
            copy = value;
            if (value == null || value is string || value.GetType().IsValueType) return true;
            if (value is Object o)
            {
                copy = map.TryGetValue(o, out var mapped) ? mapped : o;
                return true;
            }
            if (value is Delegate) return false;
            if (value is Array array)
            {
                if (array.Rank != 1) { copy = array.Clone(); return true; }
                var arr = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    arr.SetValue(TryCopyValue(array.GetValue(i), map, depth + 1, out var e) ? e : array.GetValue(i), i);
                copy = arr;
                return true;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(TryCopyValue(item, map, depth + 1, out var e) ? e : item);
                copy = list;
                return true;
            }
            if (value is IEnumerable) return false;
            // Nesting is cut off at depth 6 here, where Unity's serializer allows 10 levels. Below
            // that depth the value falls through to the last return, so the clone shares the
            // source's instance instead of getting a copy.
            if ((type.Attributes & TypeAttributes.Serializable) != 0 && depth < 6)
            {
                // Reusing an already made copy keeps an instance that two fields share as one
                // shared instance in the clone. Unity's plain serialization does not keep such
                // references: the two fields become separate objects.
                if (map.TryGetValue(value, out var done)) { copy = done; return true; }
                object clone;
                try { clone = Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { clone = RuntimeHelpers.GetUninitializedObject(type); }
                map[value] = clone;
                CopyFields(value, clone, map, depth + 1);
                copy = clone;
                return true;
            }
            return true;
        }
    }
}
