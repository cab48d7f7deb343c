// Stand-in for the Unity editor (UnityEditor.AssetDatabase): an in-memory table of assets by path and GUID that a test fills.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static partial class AssetDatabase
    {
        private static readonly Dictionary<string, Object> s_AssetsByPath = new Dictionary<string, Object>();
        private static readonly Dictionary<string, string> s_GuidsByPath = new Dictionary<string, string>();

        /// <summary>
        /// Stand-in hook: puts an asset at a path with a GUID (a new 32-digit one when none is given) and
        /// returns the GUID. A GameObject becomes a prefab asset: out of every scene, with no lifecycle.
        /// </summary>
        public static string RegisterAsset(string path, Object asset, string guid = null)
        {
            if (asset is GameObject go) MakeAssetHierarchy(go);
            guid = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString("N") : guid;
            s_AssetsByPath[path] = asset;
            s_GuidsByPath[path] = guid;
            return guid;
        }

        /// <summary>Stand-in hook: forgets every registered asset.</summary>
        public static void ClearRegisteredAssets()
        {
            s_AssetsByPath.Clear();
            s_GuidsByPath.Clear();
        }

        /// <summary>The path of the asset the object belongs to (a prefab's children answer its path); "" for anything else.</summary>
        public static string GetAssetPath(Object assetObject)
        {
            Object asset = AssetOf(assetObject);
            if (asset)
            {
                foreach (var entry in s_AssetsByPath)
                    if (ReferenceEquals(entry.Value, asset)) return entry.Key;
            }
            return "";
        }

        /// <summary>"" when no asset is at the path.</summary>
        public static string AssetPathToGUID(string path)
        {
            return path != null && s_GuidsByPath.TryGetValue(path, out string guid) ? guid : "";
        }

        /// <summary>The registered asset an object is or belongs to: a prefab's root for any object in its hierarchy.</summary>
        internal static Object AssetOf(Object obj)
        {
            if (!obj) return null;
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            Object candidate = go ? go.transform.root.gameObject : obj;
            return s_AssetsByPath.ContainsValue(candidate) ? candidate : null;
        }

        private static void MakeAssetHierarchy(GameObject go)
        {
            if (go.m_IsAsset) return;
            bool wasActive = go.activeInHierarchy;
            if (go.transform.parent != null) go.transform.SetParent(null, false);
            UnityEngine.SceneManagement.SceneManager.RemoveRoot(go);
            go.m_IsAsset = true;
            EngineLoop.OnActiveChanged(go, wasActive);
        }
    }
}
