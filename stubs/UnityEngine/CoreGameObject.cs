// Stand-in for the Unity engine: GameObject (components, active state, tags, layers, scene membership).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Scene;            // scene handle; meaningful on root objects
        internal bool m_IsAssetRoot;      // prefab asset: not in any scene, never runs
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.CreationHandle;
            Type transformType = components?.FirstOrDefault(t => t != null && typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_Transform = (Transform)Component.Create(transformType);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            EngineHost.s_GameObjects.Add(this);
            if (components != null)
                foreach (var t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>Used when a component is constructed on its own (new X()): it gets a fresh object to live on.</summary>
        internal GameObject(string name, Component loose)
        {
            this.name = name;
            m_Scene = SceneManager.CreationHandle;
            if (loose is Transform t) m_Transform = t;
            else m_Transform = (Transform)Component.Create(typeof(Transform));
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (!(loose is Transform))
            {
                loose.m_GameObject = this;
                m_Components.Add(loose);
            }
            EngineHost.s_GameObjects.Add(this);
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Any string is stored here, and null or empty turns into "Untagged"; Unity throws
            // when the tag is not defined in the tag manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison; Unity also reports an error when the tag passed in is
        /// not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this returns without any effect; Unity throws a
            // MissingReferenceException when SetActive is called on a destroyed GameObject.
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineHost.RefreshTree(this);
        }

        /// <summary>True for a prefab asset (or an object under one): it belongs to no scene and never runs.</summary>
        internal bool isAsset
        {
            get
            {
                var t = m_Transform;
                while (t.m_Parent != null) t = t.m_Parent;
                return t.m_GameObject.m_IsAssetRoot;
            }
        }

        public Scene scene
        {
            get
            {
                if (m_Destroyed || isAsset) return default;
                var t = m_Transform;
                while (t.m_Parent != null) t = t.m_Parent;
                return new Scene(t.m_GameObject.m_Scene);
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent needs a concrete Component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
                return m_Transform.GetType() == componentType ? m_Transform : ReplaceTransform(componentType);
            var c = Component.Create(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineHost.Refresh(c);
            return c;
        }

        /// <summary>Adds a component without running Awake/OnEnable (used while cloning).</summary>
        internal Component AddComponentSilently(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return m_Transform.GetType() == componentType ? m_Transform : ReplaceTransform(componentType);
            var c = Component.Create(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)Component.Create(type);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            t.m_Children.AddRange(old.m_Children);
            foreach (var child in t.m_Children) child.m_Parent = t;
            old.m_Children.Clear();
            old.m_Parent = null;
            m_Components[0] = t;
            m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (c is T match && !c.m_Destroyed) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !o);
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        internal void CollectInChildren(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (m_Destroyed || (!includeInactive && !activeInHierarchy)) return;
            Walk(this);

            void Walk(GameObject go)
            {
                if (!includeInactive && !go.m_ActiveSelf) return;
                foreach (var c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        into.Add(c);
                        if (firstOnly) return;
                    }
                }
                foreach (var child in go.m_Transform.m_Children.ToArray())
                {
                    if (firstOnly && into.Count > 0) return;
                    Walk(child.m_GameObject);
                }
            }
        }

        internal void CollectInParent(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        into.Add(c);
                        if (firstOnly) return;
                    }
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list, true);
            return list.Count > 0 ? (T)(object)list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list, false);
            return list.Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInParent(typeof(T), includeInactive, list, true);
            return list.Count > 0 ? (T)(object)list[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInParent(typeof(T), includeInactive, list, false);
            return list.Cast<T>().ToArray();
        }

        // ---- finding ----

        /// <summary>An active object by name, or by path from a root ("Root/Child").</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var live = EngineHost.s_GameObjects.Where(g => IsAlive(g) && !g.isAsset && g.activeInHierarchy).ToList();
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var root in live.Where(g => g.m_Transform.m_Parent == null && g.name == first))
                {
                    if (slash < 0) return root;
                    var found = root.m_Transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return live.FirstOrDefault(g => g.name == name);
        }
    }
}
