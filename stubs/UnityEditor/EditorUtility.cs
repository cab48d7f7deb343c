// Stand-in for the Unity editor (UnityEditor.EditorUtility): remembers which objects were marked changed.
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static partial class EditorUtility
    {
        private static readonly HashSet<Object> s_Dirty = new HashSet<Object>();

        public static void SetDirty(Object target)
        {
            if (target) s_Dirty.Add(target);
        }

        public static bool IsDirty(Object target) => target && s_Dirty.Contains(target);

        public static void ClearDirty(Object target) => s_Dirty.Remove(target);
    }
}
