// Stand-in for UMod (UMod.Mod, ModHost, ModAsyncOperation, ModScenes, ModScene): mods held in memory that a test or the start registers by file path; loading any other path fails as the host reports a missing mod file.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UMod
{
    public static partial class Mod
    {
        private static readonly Dictionary<string, string> s_RegisteredMods = new Dictionary<string, string>();
        private static readonly List<ModHost> s_LoadedMods = new List<ModHost>();

        /// <summary>
        /// Stand-in hook: makes the mod file at modPath loadable; its default scene is the scene registered
        /// with SceneManager.RegisterScene under defaultSceneName (none when null).
        /// </summary>
        public static void RegisterMod(string modPath, string defaultSceneName = null)
        {
            s_RegisteredMods[new Uri(modPath).AbsolutePath] = defaultSceneName;
        }

        /// <summary>Stand-in hook: forgets every registered mod.</summary>
        public static void ClearRegisteredMods() => s_RegisteredMods.Clear();

        /// <summary>
        /// Finishes at once. A path nobody registered ends unsuccessful with an error and an unloaded host.
        /// </summary>
        public static ModAsyncOperation<ModHost> LoadAsync(Uri modPath, bool autoLoadDependencies = true, object loadOptions = null)
        {
            var go = new GameObject("ModHost " + modPath.AbsolutePath);
            Object.DontDestroyOnLoad(go);
            ModHost host = go.AddComponent<ModHost>();
            host.CurrentModPath = modPath;

            if (!s_RegisteredMods.TryGetValue(modPath.AbsolutePath, out string defaultSceneName))
            {
                return new ModAsyncOperation<ModHost>(host, false, "Failed to load mod: the mod file could not be found at '" + modPath.AbsolutePath + "'");
            }

            host.IsModLoaded = true;
            host.Scenes = new ModScenes(defaultSceneName != null ? new ModScene(defaultSceneName) : null);
            s_LoadedMods.Add(host);
            return new ModAsyncOperation<ModHost>(host, true, null);
        }

        public static void UnloadAllMods(bool destroyInstances = false)
        {
            foreach (ModHost host in s_LoadedMods.ToArray())
            {
                if (host) host.UnloadMod(destroyInstances);
            }
            s_LoadedMods.Clear();
        }

        internal static void Unloaded(ModHost host) => s_LoadedMods.Remove(host);
    }

    public partial class ModHost : MonoBehaviour
    {
        public Uri CurrentModPath { get; internal set; }
        public bool IsModLoaded { get; internal set; }
        public ModScenes Scenes { get; internal set; } = new ModScenes(null);

        public void UnloadMod(bool destroyInstances = false)
        {
            IsModLoaded = false;
            Mod.Unloaded(this);
            Destroy(gameObject);
        }
    }

    public partial class ModScenes
    {
        internal ModScenes(ModScene defaultScene) => DefaultScene = defaultScene;

        /// <summary>Null when the mod has no scenes.</summary>
        public ModScene DefaultScene { get; }
    }

    public partial class ModScene
    {
        internal ModScene(string name) => Name = name;

        public string Name { get; }

        /// <summary>Loads the scene in place of the open ones; done when the scene stand-in has loaded it.</summary>
        public ModAsyncOperation<ModScene> LoadAsync()
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(Name, LoadSceneMode.Single);
            return new ModAsyncOperation<ModScene>(this, operation);
        }
    }

    public partial class ModAsyncOperation
    {
        private readonly AsyncOperation m_Operation;
        private readonly bool m_Successful;

        internal ModAsyncOperation(bool successful, string error)
        {
            m_Successful = successful;
            Error = error;
        }

        internal ModAsyncOperation(AsyncOperation operation)
        {
            m_Operation = operation;
            m_Successful = operation != null;
            Error = operation != null ? null : "Failed to start loading";
        }

        public bool IsDone => m_Operation == null || m_Operation.isDone;
        public bool IsSuccessful => IsDone && m_Successful;
        public float Progress => m_Operation != null ? m_Operation.progress : 1f;
        public string Error { get; }
    }

    public partial class ModAsyncOperation<T> : ModAsyncOperation
    {
        internal ModAsyncOperation(T result, bool successful, string error) : base(successful, error) => Result = result;

        internal ModAsyncOperation(T result, AsyncOperation operation) : base(operation) => Result = result;

        public T Result { get; }
    }
}
