// Stand-in for the Unity editor (UnityEditor.EditorApplication): only the play-mode flag, which a test sets to act as in edit mode.
namespace UnityEditor
{
    public static partial class EditorApplication
    {
        internal static bool s_IsPlaying = true;

        /// <summary>
        /// Setting it is how a test leaves play mode; UnityEngine.Application.isPlaying answers the same
        /// once the engine stand-in reads this flag.
        /// </summary>
        public static bool isPlaying
        {
            get => s_IsPlaying;
            set => s_IsPlaying = value;
        }
    }
}
