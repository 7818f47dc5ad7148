// Stand-in for the Unity engine: Resources (assets the host registered under a path).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim().Trim('/');

        /// <summary>
        /// Registers an asset under a resource path ("Enemies/Enemy - Gnome Director"). A GameObject becomes a
        /// prefab asset: it leaves its scene and its components stop running (see EngineHost.NewPrefab).
        /// </summary>
        public static void HostRegister(string path, Object asset)
        {
            if (asset is GameObject go) EngineHost.MakeAsset(go);
            s_Assets[Key(path)] = asset;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_Assets.TryGetValue(Key(path), out var asset) || !asset) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance))
                return go.GetComponent(systemTypeInstance);
            return null;
        }

        /// <summary>Everything loaded: scene objects (also inactive), prefab assets, scriptable objects and registered assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var result = new List<Object>();
            var seen = new HashSet<Object>(ReferenceEqualityComparer.Instance);
            void Add(Object o)
            {
                if (o && type.IsInstanceOfType(o) && seen.Add(o)) result.Add(o);
            }
            foreach (var go in EngineHost.s_GameObjects.ToArray())
            {
                if (!go) continue;
                Add(go);
                foreach (var c in go.m_Components) Add(c);
            }
            foreach (var so in EngineHost.s_ScriptableObjects.ToArray()) Add(so);
            foreach (var asset in s_Assets.Values) Add(asset);
            return result.ToArray();
        }

        internal static void HostReset() => s_Assets.Clear();
    }
}
