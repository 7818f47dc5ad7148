// Stand-in for the Unity engine: the player loop (EngineHost), object lifecycle (Awake/OnEnable/OnDisable/OnDestroy) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the stand-in engine for a host program or a test: one call to Frame() is one frame of the player loop.
    /// Order: Input.HostBeginFrame, time advances by FrameStep, Start (behaviours that existed when the frame began),
    /// FixedUpdate + WaitForFixedUpdate coroutines + bodies' sleep states, Update, coroutines, LateUpdate, enabled cameras render, OnGUI (GUIHost.RunPasses),
    /// WaitForEndOfFrame coroutines, pending Destroys, pending scene loads, Input.HostEndFrame.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        internal static readonly List<Component> s_PendingAwake = new List<Component>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> s_DestroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised by Reset() so other stand-in subsystems drop their state too.</summary>
        public static event Action Resetting;

        /// <summary>Seconds each Frame() advances the clocks by (default 1/60).</summary>
        public static float FrameStep { get; set; } = 1f / 60f;

        /// <summary>True while Frame() runs.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Every exception caught from a behaviour or logged with Debug.LogException.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Frame()
        {
            if (InFrame) throw new InvalidOperationException("EngineHost.Frame() was called from inside a frame.");
            InFrame = true;
            try
            {
                Input.HostBeginFrame();
                Time.HostAdvance(FrameStep);

                foreach (var c in s_PendingAwake.ToArray()) Refresh(c);
                s_PendingAwake.Clear();

                var behaviours = LiveBehaviours();

                foreach (var mb in behaviours)
                {
                    if (Runs(mb) && !mb.m_Started)
                    {
                        mb.m_Started = true;
                        Send(mb, "Start");
                    }
                }

                int steps = Time.HostTakeFixedSteps();
                for (int s = 0; s < steps; s++)
                {
                    Time.HostBeginFixedStep();
                    try
                    {
                        foreach (var mb in behaviours)
                            if (Runs(mb) && mb.m_Started) Send(mb, "FixedUpdate");
                        // WaitForFixedUpdate coroutines resume here before the bodies step. In
                        // Unity they resume after the physics update of each fixed step, so in
                        // this stub a coroutine sees the bodies as they were before the step.
                        StepCoroutines(Coroutine.Phase.FixedUpdate);
                        foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) body.HostStep(Time.fixedDeltaTime);
                    }
                    finally { Time.HostEndFixedStep(); }
                }

                foreach (var mb in behaviours)
                    if (Runs(mb) && mb.m_Started) Send(mb, "Update");

                StepCoroutines(Coroutine.Phase.Update);

                foreach (var mb in behaviours)
                    if (Runs(mb) && mb.m_Started) Send(mb, "LateUpdate");

                // The engine then draws every enabled camera, lowest depth first.
                foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth)) camera.Render();

                GUIHost.RunPasses(() =>
                {
                    foreach (var mb in behaviours)
                        if (Runs(mb) && mb.m_Started) Send(mb, "OnGUI");
                });

                StepCoroutines(Coroutine.Phase.EndOfFrame);

                // Destroys run here after rendering, OnGUI and end-of-frame coroutines. Unity
                // carries out destruction after the Update loop but always before rendering, so in
                // this stub a destroyed object still reaches the cameras and OnGUI in that frame.
                ProcessDestroys();
                SceneManager.HostProcessPending();
            }
            finally
            {
                InFrame = false;
                Input.HostEndFrame();
            }
        }

        /// <summary>Drops every object and all engine state (for tests), then raises Resetting.</summary>
        public static void Reset()
        {
            if (InFrame) throw new InvalidOperationException("EngineHost.Reset() was called from inside a frame.");
            foreach (var go in s_GameObjects.ToArray())
            {
                foreach (var c in go.m_Components) { c.m_Destroyed = true; c.m_EnabledState = false; }
                go.m_Destroyed = true;
            }
            foreach (var so in s_ScriptableObjects) so.m_Destroyed = true;
            foreach (var entry in s_DestroyQueue) entry.obj.m_Destroyed = true;
            s_GameObjects.Clear();
            s_ScriptableObjects.Clear();
            s_PendingAwake.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            Exceptions.Clear();
            FrameStep = 1f / 60f;
            Time.HostReset();
            SceneManager.HostReset();
            Resources.HostReset();
            Screen.HostReset();
            Cursor.HostReset();
            Application.HostReset();
            Random.HostReset();
            Input.HostReset();
            Resetting?.Invoke();
        }

        /// <summary>
        /// A prefab asset: an object outside every scene whose components never run (no Awake, no Update).
        /// Add components and children (parent them first, then add their components) and Instantiate it,
        /// or register it with Resources.HostRegister.
        /// </summary>
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.m_IsAssetRoot = true;
            foreach (var t in components ?? Array.Empty<Type>()) go.AddComponent(t);
            return go;
        }

        /// <summary>Turns an existing object (with its children) into a prefab asset.</summary>
        internal static void MakeAsset(GameObject go)
        {
            if (!Object.IsAlive(go)) return;
            if (go.m_Transform.m_Parent != null) go.m_Transform.SetParent(null, true);
            if (go.m_IsAssetRoot) return;
            go.m_IsAssetRoot = true;
            RefreshTree(go);
        }

        // ---- lifecycle ----

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed) continue;
                foreach (var c in go.m_Components)
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) list.Add(mb);
            }
            return list;
        }

        static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_EnabledState;

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object's active state.</summary>
        internal static void Refresh(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null) return;
            var go = c.m_GameObject;
            bool active = !go.m_Destroyed && go.activeInHierarchy && !go.isAsset;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                s_PendingAwake.Remove(c);
                Send(c, "Awake");
                if (c.m_Destroyed || go.m_Destroyed) return;
                active = go.activeInHierarchy && !go.isAsset;
            }
            bool want = active && (!(c is Behaviour b) || b.m_Enabled);
            if (want && !c.m_EnabledState)
            {
                c.m_EnabledState = true;
                Send(c, "OnEnable");
            }
            else if (!want && c.m_EnabledState)
            {
                c.m_EnabledState = false;
                if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
                Send(c, "OnDisable");
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go == null || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray()) Refresh(c);
            foreach (var child in go.m_Transform.m_Children.ToArray()) RefreshTree(child.m_GameObject);
        }

        /// <summary>A parameterless message method by name: public or private, declared on the type or a base type.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters)
                        {
                            found = m;
                            break;
                        }
                    }
                }
                s_Methods[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls a message method; an exception is logged (as the engine does) and does not escape.</summary>
        internal static void Send(Object target, string message)
        {
            var m = FindMethod(target.GetType(), message);
            if (m == null) return;
            object result;
            try
            {
                result = m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return;
            }
            // Any message whose method returns an IEnumerator starts a coroutine here, Awake and
            // Update included. Unity runs only some messages, such as Start, as coroutines and
            // does not do so for Awake or Update.
            if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.m_Destroyed)
                mb.StartCoroutine(routine);
        }

        static void StepCoroutines(Coroutine.Phase phase)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                var owner = co.m_Owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                {
                    co.Stop();
                    continue;
                }
                if (co.Ready(phase)) co.Advance();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                if (obj.m_DestroyQueued) return;
                obj.m_DestroyQueued = true;
            }
            s_DestroyQueue.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        static void ProcessDestroys()
        {
            for (int round = 0; round < 100; round++)
            {
                var due = s_DestroyQueue.Where(e => e.due <= Time.time).ToList();
                if (due.Count == 0) return;
                s_DestroyQueue.RemoveAll(e => e.due <= Time.time);
                foreach (var e in due) DestroyNow(e.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    if (t.m_GameObject != null && !t.m_GameObject.m_Destroyed)
                    {
                        obj.m_DestroyQueued = false;
                        Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                        return;
                    }
                    t.m_Destroyed = true;
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.DestroyCore();
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_EnabledState)
            {
                c.m_EnabledState = false;
                Send(c, "OnDisable");
            }
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (c.m_Awoken) Send(c, "OnDestroy");
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            s_PendingAwake.Remove(c);
        }

        static void DestroyGameObject(GameObject root)
        {
            if (root.m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (var go in all) go.m_DestroyQueued = true;

            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || !c.m_EnabledState) continue;
                    c.m_EnabledState = false;
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    Send(c, "OnDisable");
                }
            }
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (!c.m_Destroyed && c.m_Awoken) Send(c, "OnDestroy");
                }
            }
            var gone = new HashSet<GameObject>(all);
            foreach (var go in all)
            {
                foreach (var c in go.m_Components) { c.m_Destroyed = true; s_PendingAwake.Remove(c); }
                go.m_Destroyed = true;
            }
            s_GameObjects.RemoveAll(gone.Contains);
            var parent = root.m_Transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(root.m_Transform);
                root.m_Transform.m_Parent = null;
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (!child.m_GameObject.m_Destroyed) Collect(child.m_GameObject, into);
        }
    }
}
