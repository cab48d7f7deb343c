// Stand-in for the Unity editor (UnityEditor.SceneManagement.EditorSceneManager): remembers which scenes were marked changed.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEditor.SceneManagement
{
    public static partial class EditorSceneManager
    {
        internal static readonly HashSet<int> s_DirtyScenes = new HashSet<int>();

        /// <summary>False for a scene that is not loaded.</summary>
        public static bool MarkSceneDirty(Scene scene)
        {
            if (!scene.IsValid()) return false;
            s_DirtyScenes.Add(scene.handle);
            return true;
        }

        /// <summary>Stand-in hook: whether MarkSceneDirty was called for the scene (Scene.isDirty stays false in the engine stand-in).</summary>
        public static bool IsSceneMarkedDirty(Scene scene) => s_DirtyScenes.Contains(scene.handle);

        /// <summary>Stand-in hook: forgets every scene's changed mark.</summary>
        public static void ClearDirtyScenes() => s_DirtyScenes.Clear();
    }
}
