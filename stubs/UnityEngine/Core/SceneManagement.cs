// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes as in-memory containers of root objects. No scene
// files exist: the start or a test registers each scene by name or path, with code that builds its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        internal SceneManager.SceneData Data => SceneManager.Get(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool isDirty => false;
        public bool isSubScene => false;
        public int rootCount => Data?.roots.Count ?? 0;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects() => Data?.roots.Where(g => !g.m_Destroyed).ToArray() ?? new GameObject[0];

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public enum LocalPhysicsMode
    {
        None,
        Physics2D,
        Physics3D
    }

    public enum UnloadSceneOptions
    {
        None,
        UnloadAllEmbeddedSceneObjects
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
            localPhysicsMode = LocalPhysicsMode.None;
        }

        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode)
        {
            loadSceneMode = mode;
            localPhysicsMode = physicsMode;
        }
    }

    public static partial class SceneManager
    {
        internal class SceneData
        {
            public int handle;
            public string name;
            public string path;
            public int buildIndex = -1;
            public bool loaded;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        private class Registered
        {
            public string path;
            public string name;
            public int buildIndex;
            public Action<Scene> build;
        }

        private class Pending
        {
            public Registered entry;
            public SceneData unload;
            public LoadSceneMode mode;
            public AsyncOperation op;
            public SceneData data;
        }

        private static readonly List<Registered> s_Registry = new List<Registered>();
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<Pending> s_Pending = new List<Pending>();
        private static int s_NextHandle;
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        private static SceneData s_Building;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() => Reset();

        /// <summary>Stand-in hook: makes a scene loadable by name or path; <paramref name="build"/> creates its objects when it loads.</summary>
        public static void RegisterScene(string nameOrPath, Action<Scene> build = null)
        {
            s_Registry.RemoveAll(r => r.path == nameOrPath);
            s_Registry.Add(new Registered { path = nameOrPath, name = Path.GetFileNameWithoutExtension(nameOrPath), buildIndex = s_Registry.Count, build = build });
        }

        public static int sceneCount => s_Scenes.Values.Count(s => s.loaded && s != s_DontDestroy);
        public static int sceneCountInBuildSettings => s_Registry.Count;

        public static Scene GetActiveScene() => new Scene(s_Active?.handle ?? 0);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.loaded || d == s_DontDestroy) return false;
            Scene previous = GetActiveScene();
            s_Active = d;
            if (previous != scene) activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(s_Scenes.Values.Where(s => s.loaded && s != s_DontDestroy).ElementAt(index).handle);
        public static Scene GetSceneByName(string name) => new Scene(s_Scenes.Values.FirstOrDefault(s => s.loaded && s.name == name && s != s_DontDestroy)?.handle ?? 0);
        public static Scene GetSceneByPath(string scenePath) => new Scene(s_Scenes.Values.FirstOrDefault(s => s.loaded && s.path == scenePath)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(s_Scenes.Values.FirstOrDefault(s => s.loaded && s.buildIndex == buildIndex && s != s_DontDestroy)?.handle ?? 0);

        public static Scene CreateScene(string sceneName)
        {
            SceneData d = NewScene(sceneName, "", -1);
            d.loaded = true;
            return new Scene(d.handle);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(Find(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(Find(sceneBuildIndex), mode);
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) => Queue(Find(sceneName), parameters.loadSceneMode)?.data is SceneData d ? new Scene(d.handle) : default;

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(Find(sceneName), mode)?.op;
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(Find(sceneBuildIndex), mode)?.op;
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options) => UnloadSceneAsync(sceneName);
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.loaded || sceneCount <= 1 && d != s_DontDestroy)
            {
                Debug.LogError("Scene to unload is invalid, or it is the only loaded scene.");
                return null;
            }
            var p = new Pending { unload = d, op = new AsyncOperation() };
            s_Pending.Add(p);
            return p.op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || go.transform.parent != null) return;
            RemoveRoot(go);
            go.m_Scene = scene;
            d.roots.Add(go);
        }

        // ---- internal: roots and the pending queue ----

        internal static SceneData Get(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        internal static void AddRoot(GameObject go)
        {
            SceneData target = go.m_Scene.Data != null && go.m_Scene.isLoaded ? go.m_Scene.Data : s_Building ?? s_Active;
            go.m_Scene = new Scene(target.handle);
            if (!target.roots.Contains(go)) target.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => go.m_Scene.Data?.roots.Remove(go);

        internal static int RootIndex(GameObject go) => go.m_Scene.Data?.roots.IndexOf(go) ?? 0;

        internal static void MoveToDontDestroyOnLoad(GameObject root) => MoveGameObjectToScene(root, new Scene(s_DontDestroy.handle));

        private static SceneData NewScene(string name, string path, int buildIndex)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, path = path, buildIndex = buildIndex };
            s_Scenes[d.handle] = d;
            return d;
        }

        private static Registered Find(string nameOrPath)
        {
            Registered r = s_Registry.FirstOrDefault(e => e.path == nameOrPath) ?? s_Registry.FirstOrDefault(e => e.name == nameOrPath)
                ?? s_Registry.FirstOrDefault(e => e.path.EndsWith("/" + nameOrPath) || nameOrPath.EndsWith("/" + e.path));
            if (r == null) Debug.LogError($"Scene '{nameOrPath}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return r;
        }

        private static Registered Find(int buildIndex)
        {
            Registered r = s_Registry.FirstOrDefault(e => e.buildIndex == buildIndex);
            if (r == null) Debug.LogError($"Scene with build index: {buildIndex} couldn't be loaded because it has not been added to the build settings.");
            return r;
        }

        private static Pending Queue(Registered entry, LoadSceneMode mode)
        {
            if (entry == null) return null;
            var p = new Pending { entry = entry, mode = mode, op = new AsyncOperation(), data = NewScene(entry.name, entry.path, entry.buildIndex) };
            s_Pending.Add(p);
            return p;
        }

        /// <summary>Carries out queued loads and unloads; the frame loop calls it, as the engine loads scenes between frames.</summary>
        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                Pending p = s_Pending[0];
                if (!p.op.allowSceneActivation) return;
                s_Pending.RemoveAt(0);
                if (p.unload != null) EngineLoop.Logged(() => Unload(p.unload));
                else EngineLoop.Logged(() => Load(p));
                EngineLoop.Logged(p.op.Complete);
            }
        }

        private static void Load(Pending p)
        {
            if (p.mode == LoadSceneMode.Single)
                foreach (SceneData d in s_Scenes.Values.Where(s => s.loaded && s != s_DontDestroy).ToArray()) Unload(d);
            SceneData data = p.data;
            data.loaded = true;
            Scene scene = new Scene(data.handle);
            if (p.mode == LoadSceneMode.Single || s_Active == null || !s_Active.loaded) SetActiveScene(scene);
            s_Building = data;
            try
            {
                p.entry.build?.Invoke(scene);
            }
            finally
            {
                s_Building = null;
            }
            Time.LevelLoaded();
            sceneLoaded?.Invoke(scene, p.mode);
        }

        private static void Unload(SceneData d)
        {
            foreach (GameObject go in d.roots.ToArray()) Object.DestroyImmediate(go);
            d.roots.Clear();
            d.loaded = false;
            if (s_Active == d) s_Active = s_Scenes.Values.FirstOrDefault(s => s.loaded && s != s_DontDestroy);
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }

        internal static void Reset()
        {
            s_Registry.Clear();
            s_Scenes.Clear();
            s_Pending.Clear();
            s_Building = null;
            s_DontDestroy = NewScene("DontDestroyOnLoad", "", -1);
            s_DontDestroy.loaded = true;
            s_Active = NewScene("Untitled", "", -1);
            s_Active.loaded = true;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.RegisteredPath(buildIndex);
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.RegisteredIndex(scenePath);
    }

    public static partial class SceneManager
    {
        internal static string RegisteredPath(int buildIndex) => s_Registry.FirstOrDefault(e => e.buildIndex == buildIndex)?.path ?? "";
        internal static int RegisteredIndex(string path) => s_Registry.FirstOrDefault(e => e.path == path || e.name == path)?.buildIndex ?? -1;
    }
}
