// Stand-in for Unity Addressables (UnityEngine.AddressableAssets.Addressables): an in-memory registry that tests and the start fill; scenes load through the engine's SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }

        public InvalidKeyException(object key, Type type)
            : base("Addressables: no asset of type " + type.Name + " is registered under the key '" + key + "'.")
        {
            Key = key;
            Type = type;
        }
    }

    /// <summary>
    /// Loads, instantiates and releases assets registered with Register (by address or GUID), and
    /// loads scenes registered with SceneManager.RegisterScene. Asset operations finish at once;
    /// a scene operation finishes when the frame loop has loaded the scene. A key nobody
    /// registered fails: Status Failed, OperationException set and an error logged.
    /// </summary>
    public static partial class Addressables
    {
        private static readonly Dictionary<string, Object> s_Registry = new Dictionary<string, Object>();
        private static readonly HashSet<GameObject> s_Instances = new HashSet<GameObject>();

        /// <summary>
        /// Registers an asset under a key (an address or a GUID string).
        /// </summary>
        public static void Register(object key, Object asset)
        {
            s_Registry[KeyString(key)] = asset;
        }

        public static void Unregister(object key)
        {
            s_Registry.Remove(KeyString(key));
        }

        /// <summary>
        /// Forgets every registered asset and tracked instance.
        /// </summary>
        public static void ResetRegistry()
        {
            s_Registry.Clear();
            s_Instances.Clear();
        }

        internal static string KeyString(object key)
        {
            switch (key)
            {
                case null: return string.Empty;
                case IKeyEvaluator evaluator: return evaluator.RuntimeKey?.ToString() ?? string.Empty;
                case IResourceLocation location: return location.PrimaryKey;
                default: return key.ToString();
            }
        }

        internal static bool TryGet(object key, Type type, out object asset)
        {
            asset = null;
            if (!s_Registry.TryGetValue(KeyString(key), out Object registered) || !registered)
                return false;

            if (type.IsInstanceOfType(registered))
            {
                asset = registered;
                return true;
            }

            if (registered is GameObject go && typeof(Component).IsAssignableFrom(type))
            {
                Component component = go.GetComponent(type);
                if (component)
                {
                    asset = component;
                    return true;
                }
            }
            return false;
        }

        private static AddressablesOperation NewOperation(object key)
        {
            return new AddressablesOperation { DebugName = KeyString(key) };
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            var op = NewOperation("InitializeAsync");
            // The handle succeeds at once with a null Result; real Addressables gives the resource
            // locator built from the content catalog.
            op.Succeed(null);
            return new AsyncOperationHandle<IResourceLocator>(op);
        }

        /// <summary>
        /// autoReleaseHandle is ignored, so the handle stays valid; real Addressables releases it
        /// once it is done when the flag is true.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle) => InitializeAsync();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = NewOperation(key);
            op.Defer(() =>
            {
                if (TryGet(key, typeof(TObject), out object asset))
                    op.Succeed(asset);
                else
                    op.Fail(new InvalidKeyException(KeyString(key), typeof(TObject)));
            });
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) => LoadAssetAsync<TObject>((object)location);

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            return Instantiate(key, new InstantiationParameters(parent, instantiateInWorldSpace));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            return Instantiate(key, new InstantiationParameters(position, rotation, parent));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, InstantiationParameters instantiateParameters, bool trackHandle = true)
        {
            return Instantiate(key, instantiateParameters);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(IResourceLocation location, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            return Instantiate(location, new InstantiationParameters(parent, instantiateInWorldSpace));
        }

        private static AsyncOperationHandle<GameObject> Instantiate(object key, InstantiationParameters parameters)
        {
            var op = NewOperation(key);
            op.Defer(() =>
            {
                if (TryGet(key, typeof(GameObject), out object asset))
                {
                    GameObject prefab = (GameObject)asset;
                    GameObject instance = parameters.SetPositionRotation
                        ? Object.Instantiate(prefab, parameters.Position, parameters.Rotation, parameters.Parent)
                        : Object.Instantiate(prefab, parameters.Parent, parameters.InstantiateInWorldPosition);
                    s_Instances.Add(instance);
                    op.Succeed(instance);
                }
                else
                {
                    op.Fail(new InvalidKeyException(KeyString(key), typeof(GameObject)));
                }
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        /// <summary>
        /// Destroys an instance made by InstantiateAsync and returns true; returns false for any
        /// other object, which the caller then destroys itself.
        /// </summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !s_Instances.Remove(instance))
                return false;

            if (instance)
                Object.Destroy(instance);
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle handle)
        {
            return handle.Result is GameObject go && ReleaseInstance(go);
        }

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle)
        {
            return ReleaseInstance(handle.Result);
        }

        /// <summary>
        /// The body is empty, so nothing is released; real Addressables lowers the asset's
        /// reference count and can unload it.
        /// </summary>
        public static void Release<TObject>(TObject obj)
        {
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            // This only marks the operation released, which makes IsValid false; nothing is
            // unloaded or counted, unlike real Addressables, which drops a reference and unloads
            // the asset at zero.
            if (handle.m_Operation != null)
                handle.m_Operation.Released = true;
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.m_Operation != null)
                handle.m_Operation.Released = true;
        }

        /// <summary>
        /// Loads a scene registered with SceneManager.RegisterScene (by path or name); the handle
        /// finishes when the frame loop has loaded it.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            // activateOnLoad and priority are ignored, so the scene is always activated once it
            // has loaded; real Addressables keeps it inactive until ActivateAsync when
            // activateOnLoad is false.
            var op = NewOperation(key);
            string sceneKey = KeyString(key);
            if (SceneUtility.GetBuildIndexByScenePath(sceneKey) < 0)
            {
                op.Fail(new InvalidKeyException(sceneKey, typeof(SceneInstance)));
                return new AsyncOperationHandle<SceneInstance>(op);
            }

            AsyncOperation sceneOp = SceneManager.LoadSceneAsync(sceneKey, loadMode);
            if (sceneOp == null)
            {
                op.Fail(new InvalidKeyException(sceneKey, typeof(SceneInstance)));
                return new AsyncOperationHandle<SceneInstance>(op);
            }

            sceneOp.completed += x =>
            {
                Scene scene = FindLoadedScene(sceneKey);
                if (scene.IsValid())
                    op.Succeed(new SceneInstance { m_Scene = scene });
                else
                    op.Fail(new InvalidKeyException(sceneKey, typeof(SceneInstance)));
            };
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneParameters loadSceneParameters, bool activateOnLoad = true, int priority = 100)
        {
            return LoadSceneAsync(key, loadSceneParameters.loadSceneMode, activateOnLoad, priority);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            var op = new AddressablesOperation { DebugName = scene.Scene.path };
            AsyncOperation sceneOp = scene.Scene.IsValid() ? SceneManager.UnloadSceneAsync(scene.Scene) : null;
            if (sceneOp == null)
            {
                op.Fail(new InvalidOperationException("Addressables: the scene '" + scene.Scene.path + "' is not loaded."));
            }
            else
            {
                sceneOp.completed += x => op.Succeed(scene);
            }
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            return UnloadSceneAsync(handle.Result, autoReleaseHandle);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle handle, bool autoReleaseHandle = true)
        {
            return UnloadSceneAsync(handle.Result is SceneInstance s ? s : default, autoReleaseHandle);
        }

        /// <summary>
        /// The most recently loaded scene with this path (or name).
        /// </summary>
        private static Scene FindLoadedScene(string key)
        {
            Scene found = default;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.path == key || scene.name == key)
                    found = scene;
            }
            return found;
        }
    }

    /// <summary>
    /// Gives the key an operation is made with.
    /// </summary>
    public interface IKeyEvaluator
    {
        object RuntimeKey { get; }
        bool RuntimeKeyIsValid();
    }
}
