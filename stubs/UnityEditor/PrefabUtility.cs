// Stand-in for the Unity editor (UnityEditor.PrefabUtility): prefab assets and variants that a test registers, and instances made from them.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static partial class PrefabUtility
    {
        // variant asset root -> the prefab it is a variant of
        private static readonly Dictionary<GameObject, GameObject> s_VariantBases = new Dictionary<GameObject, GameObject>();
        // instance root -> the prefab asset it was made from
        private static readonly Dictionary<GameObject, GameObject> s_InstanceSources = new Dictionary<GameObject, GameObject>();

        /// <summary>Stand-in hook: makes root a prefab asset at path (see AssetDatabase.RegisterAsset) and returns its GUID.</summary>
        public static string RegisterPrefabAsset(GameObject root, string assetPath, string guid = null)
        {
            return AssetDatabase.RegisterAsset(assetPath, root, guid);
        }

        /// <summary>Stand-in hook: makes root a prefab asset at path that is a variant of basePrefab, and returns its GUID.</summary>
        public static string RegisterPrefabVariant(GameObject root, string assetPath, GameObject basePrefab, string guid = null)
        {
            string assetGuid = AssetDatabase.RegisterAsset(assetPath, root, guid);
            s_VariantBases[root] = basePrefab;
            return assetGuid;
        }

        /// <summary>Stand-in hook: forgets every variant and instance link.</summary>
        public static void ClearRegisteredPrefabs()
        {
            s_VariantBases.Clear();
            s_InstanceSources.Clear();
        }

        /// <summary>A copy of the prefab in the active scene, linked to it as its instance.</summary>
        public static Object InstantiatePrefab(Object assetComponentOrGameObject)
        {
            GameObject source = AssetDatabase.AssetOf(assetComponentOrGameObject) as GameObject;
            GameObject original = assetComponentOrGameObject as GameObject ?? (assetComponentOrGameObject as Component)?.gameObject;
            GameObject instance = Object.Instantiate(original);
            instance.name = original.name;
            if (source) s_InstanceSources[instance] = source;

            if (assetComponentOrGameObject is Component component)
                return instance.GetComponent(component.GetType());
            return instance;
        }

        public static bool IsPartOfPrefabAsset(Object componentOrGameObject)
        {
            return AssetDatabase.AssetOf(componentOrGameObject) is GameObject;
        }

        public static bool IsPartOfPrefabInstance(Object componentOrGameObject)
        {
            return InstanceRootOf(componentOrGameObject);
        }

        /// <summary>True for a variant asset and for anything inside one, and for instances of a variant.</summary>
        public static bool IsPartOfVariantPrefab(Object componentOrGameObject)
        {
            if (AssetDatabase.AssetOf(componentOrGameObject) is GameObject asset)
                return s_VariantBases.ContainsKey(asset);

            GameObject instanceRoot = InstanceRootOf(componentOrGameObject);
            return instanceRoot && s_VariantBases.ContainsKey(s_InstanceSources[instanceRoot]);
        }

        private static GameObject InstanceRootOf(Object obj)
        {
            if (!obj) return null;
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            for (Transform t = go ? go.transform : null; t != null; t = t.parent)
            {
                if (s_InstanceSources.ContainsKey(t.gameObject)) return t.gameObject;
            }
            return null;
        }
    }
}
