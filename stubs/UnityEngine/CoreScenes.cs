// Stand-in for the Unity engine: UnityEngine.SceneManagement (Scene, SceneManager, sceneLoaded).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single is defined here; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single = 0 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.Data(m_Handle)?.Name;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public string Path;
            public int BuildIndex;
            public bool Loaded;
        }

        const string FirstSceneName = "Main";
        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static SceneData s_DontDestroy;
        static int s_NextHandle;
        static int s_Active;
        static int? s_CreationOverride;
        static readonly List<(string name, LoadSceneMode mode)> s_Pending = new List<(string, LoadSceneMode)>();

        static SceneManager() => HostReset();

        /// <summary>Raised after a scene is loaded (its objects have had Awake/OnEnable, not yet Start).</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Data(int handle)
        {
            if (s_DontDestroy != null && handle == s_DontDestroy.Handle) return s_DontDestroy;
            return s_Scenes.FirstOrDefault(s => s.Handle == handle);
        }

        /// <summary>The scene new GameObjects land in.</summary>
        internal static int CreationHandle => s_CreationOverride ?? s_Active;

        internal static int DontDestroyOnLoadHandle
        {
            get
            {
                if (s_DontDestroy == null)
                    s_DontDestroy = new SceneData { Handle = ++s_NextHandle, Name = "DontDestroyOnLoad", Path = "", BuildIndex = -1, Loaded = true };
                return s_DontDestroy.Handle;
            }
        }

        /// <summary>Loads at the end of the current frame (at once when called outside a frame).</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Inside a frame the load waits for HostProcessPending, and outside a frame it runs at
            // once; Unity always finishes a LoadScene call on a later frame.
            if (EngineHost.InFrame) s_Pending.Add((sceneName, mode));
            else HostLoadScene(sceneName, mode);
        }

        /// <summary>
        /// Host call: loads a scene by name now. Single mode destroys every object outside DontDestroyOnLoad and
        /// makes the new scene active. <paramref name="populate"/> builds the scene's objects (they land in it);
        /// then sceneLoaded is raised.
        /// </summary>
        public static Scene HostLoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single, Action<Scene> populate = null, int buildIndex = -1)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in EngineHost.s_GameObjects.ToArray())
                {
                    if (!go || go.m_IsAssetRoot || go.transform.parent != null) continue;
                    if (s_DontDestroy != null && go.m_Scene == s_DontDestroy.Handle) continue;
                    EngineHost.DestroyNow(go);
                }
                foreach (var s in s_Scenes) s.Loaded = false;
                s_Scenes.Clear();
            }
            // The path is made from the name; Unity reports the real asset path of the scene.
            var data = new SceneData { Handle = ++s_NextHandle, Name = name, Path = "Assets/Scenes/" + name + ".unity", BuildIndex = buildIndex, Loaded = true };
            s_Scenes.Add(data);
            if (mode == LoadSceneMode.Single) s_Active = data.Handle;
            var scene = new Scene(data.Handle);
            var previous = s_CreationOverride;
            s_CreationOverride = data.Handle;
            try { populate?.Invoke(scene); }
            finally { s_CreationOverride = previous; }

            var handlers = sceneLoaded;
            if (handlers != null)
            {
                foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                {
                    try { h(scene, mode); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            return scene;
        }

        internal static void HostProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var (name, mode) = s_Pending[0];
                s_Pending.RemoveAt(0);
                HostLoadScene(name, mode);
            }
        }

        internal static void HostReset()
        {
            s_Scenes.Clear();
            s_Pending.Clear();
            s_DontDestroy = null;
            s_CreationOverride = null;
            sceneLoaded = null;
            var first = new SceneData { Handle = ++s_NextHandle, Name = FirstSceneName, Path = "Assets/Scenes/" + FirstSceneName + ".unity", BuildIndex = 0, Loaded = true };
            s_Scenes.Add(first);
            s_Active = first.Handle;
        }
    }
}
