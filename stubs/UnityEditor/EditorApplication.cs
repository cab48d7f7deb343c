// Stand-in for the Unity editor (UnityEditor.EditorApplication): only the play-mode flag, which a test sets to act as in edit mode.
namespace UnityEditor
{
    public static partial class EditorApplication
    {
        /// <summary>Setting it is how a test leaves play mode; UnityEngine.Application.isPlaying answers the same.</summary>
        public static bool isPlaying
        {
            get => UnityEngine.Application.s_IsPlaying;
            set => UnityEngine.Application.s_IsPlaying = value;
        }
    }
}
