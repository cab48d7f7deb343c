// Stand-in for the Unity editor (UnityEditor.Experimental.SceneManagement.PrefabStageUtility, PrefabStage): prefab editing mode as a stage a test opens on objects it built.
using UnityEngine;

namespace UnityEditor.Experimental.SceneManagement
{
    public partial class PrefabStage
    {
        internal PrefabStage(string assetPath, GameObject prefabContentsRoot)
        {
            this.assetPath = assetPath;
            this.prefabContentsRoot = prefabContentsRoot;
        }

        public string assetPath { get; }
        public GameObject prefabContentsRoot { get; }
    }

    public static partial class PrefabStageUtility
    {
        private static PrefabStage s_Current;

        /// <summary>Stand-in hook: opens prefab editing mode on prefabContentsRoot as the contents of the prefab at assetPath.</summary>
        public static PrefabStage OpenPrefabStage(string assetPath, GameObject prefabContentsRoot)
        {
            s_Current = new PrefabStage(assetPath, prefabContentsRoot);
            return s_Current;
        }

        /// <summary>Stand-in hook: leaves prefab editing mode.</summary>
        public static void ClosePrefabStage() => s_Current = null;

        public static PrefabStage GetCurrentPrefabStage() => s_Current;

        /// <summary>The open stage when the object is within its contents, else null.</summary>
        public static PrefabStage GetPrefabStage(GameObject gameObject)
        {
            if (s_Current == null || !gameObject || !s_Current.prefabContentsRoot) return null;
            return gameObject.transform.IsChildOf(s_Current.prefabContentsRoot.transform) ? s_Current : null;
        }
    }
}
