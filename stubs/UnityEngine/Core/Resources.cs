// Stand-in for the Unity engine (UnityEngine.Resources): an in-memory registry of assets by path that the start or a test fills.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        /// <summary>Stand-in hook: makes an asset loadable at a path. A GameObject becomes a prefab: out of every scene, with no lifecycle.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go && !go.m_IsAsset)
            {
                bool wasActive = go.activeInHierarchy;
                if (go.transform.parent != null) go.transform.SetParent(null, false);
                SceneManagement.SceneManager.RemoveRoot(go);
                go.m_IsAsset = true;
                EngineLoop.OnActiveChanged(go, wasActive);
            }
            s_Assets[path] = asset;
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_Assets.TryGetValue(path, out Object asset) || !asset) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            return (asset as GameObject)?.GetComponent(systemTypeInstance);
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/');
            return s_Assets.Where(kv => prefix.Length == 0 || kv.Key == prefix || kv.Key.StartsWith(prefix + "/"))
                .Select(kv => Load(kv.Key, typeof(T)) as T).Where(a => a != null).ToArray();
        }

        public static Object[] LoadAll(string path) => LoadAll<Object>(path);

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest { asset = Load(path, type) };
            request.Complete();
            return request;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void UnloadAsset(Object assetToUnload) { }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindAll(typeof(T), true).Concat(s_Assets.Values.Where(a => a is T)).Cast<T>().Distinct().ToArray();

        internal static void Reset() => s_Assets.Clear();
    }

    public static partial class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();
        public static void Save() { }
    }
}
