// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] static Type t_Expected;

        internal GameObject m_GameObject;
        internal bool m_Awoken;        // Awake was called
        internal bool m_EnabledState;  // OnEnable was called and OnDisable not since

        public Component()
        {
            if (t_Expected != null && GetType() == t_Expected)
            {
                t_Expected = null;
                return;
            }
            // Constructed on its own (new X()): give it an object of its own; it wakes at the next frame.
            new GameObject(GetType().Name, this);
            EngineHost.s_PendingAwake.Add(this);
        }

        /// <summary>Creates a component instance that the caller attaches.</summary>
        internal static Component Create(Type type)
        {
            var previous = t_Expected;
            t_Expected = type;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally { t_Expected = previous; }
        }

        internal override string GetNameCore() => m_GameObject != null ? m_GameObject.name : base.GetNameCore();
        internal override void SetNameCore(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetNameCore(value);
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed && m_GameObject != null) EngineHost.Refresh(this);
            }
        }

        /// <summary>Enabled, on an active object, and OnEnable has run.</summary>
        public bool isActiveAndEnabled => !m_Destroyed && m_EnabledState;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy || m_GameObject.isAsset)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            EngineHost.s_Coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
            // A ScriptableObject made with new is registered here without any warning. Unity logs
            // a warning asking for CreateInstance instead.
            EngineHost.s_ScriptableObjects.Add(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineHost.Send(so, "Awake");
            EngineHost.Send(so, "OnEnable");
            return so;
        }

        internal override void DestroyCore()
        {
            if (!m_Destroyed)
            {
                EngineHost.Send(this, "OnDisable");
                EngineHost.Send(this, "OnDestroy");
            }
            base.DestroyCore();
            EngineHost.s_ScriptableObjects.Remove(this);
        }
    }
}
