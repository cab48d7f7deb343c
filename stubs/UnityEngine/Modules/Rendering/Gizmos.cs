// Stand-in for the Unity engine (CoreModule: Gizmos, GUI, GUILayout, GUIStyle, GUIContent): plain; editor gizmos and immediate-mode GUI draw nothing, settings are held.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// The line is dropped, while Unity draws gizmos in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation)
        {
        }

        public static void DrawIcon(Vector3 center, string name)
        {
        }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public partial class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }

        // No font is loaded: text measures at about half the font size per character, one line high.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            string text = content != null ? content.text ?? "" : "";
            return new Vector2(text.Length * size * 0.5f, size * 1.2f);
        }
    }

    public partial class GUILayoutOption
    {
    }

    public static partial class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// The label is dropped, while Unity draws it during OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, Texture image)
        {
        }
    }

    public static partial class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }
    }
}
