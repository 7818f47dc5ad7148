// Stand-in for the Unity engine: UnityEngine.Object (null rules, Destroy at end of frame, Instantiate, Find*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        string m_Name = "";

        public Object() { m_InstanceID = NewId(); }

        internal static int NewId() => Interlocked.Increment(ref s_NextId);

        public string name
        {
            get => GetNameCore();
            set => SetNameCore(value);
        }

        internal virtual string GetNameCore() => m_Name;
        internal virtual void SetNameCore(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        /// <summary>True while the object exists (not destroyed).</summary>
        internal static bool IsAlive(Object o) => o is not null && !o.m_Destroyed;

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return !IsAlive(y);
            if (y is null) return !IsAlive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive(this);
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineHost.QueueDestroy(obj, t);
        }

        /// <summary>Called once when the object is destroyed; the game object and component model override it.</summary>
        internal virtual void DestroyCore() => m_Destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            // Any object in a hierarchy moves its whole root into DontDestroyOnLoad here; Unity
            // only does this for root objects and logs a warning for the others.
            var root = go.transform.root.gameObject;
            root.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        // ---- Find ----

        /// <summary>Live objects of the loaded scenes (not prefab assets), in creation order.</summary>
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var go in EngineHost.s_GameObjects.ToArray())
            {
                if (!IsAlive(go) || go.isAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (var c in go.m_Components)
                    if (IsAlive(c) && type.IsInstanceOfType(c)) result.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                foreach (var so in EngineHost.s_ScriptableObjects)
                    if (IsAlive(so) && type.IsInstanceOfType(so)) result.Add(so);
            return result;
        }

        static List<Object> Sorted(List<Object> list, FindObjectsSortMode sortMode)
        {
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Sorted(FindAll(typeof(T), false), sortMode).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Sorted(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode).Cast<T>().ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
    }
}
