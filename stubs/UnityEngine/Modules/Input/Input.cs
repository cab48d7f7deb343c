// Stand-in for the Unity engine (InputLegacyModule: UnityEngine.Input, KeyCode): real state that a test sets (keys, mouse buttons, axes, mouse position); nothing reads a device.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, int> s_KeysDownFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        // Stand-in only: a test holds a key (or mouse button) down or lets it go; it counts as pressed this frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (!s_KeysDownFrame.ContainsKey(key)) s_KeysDownFrame[key] = Time.frameCount;
            }
            else
            {
                s_KeysDownFrame.Remove(key);
            }
        }

        // Stand-in only: a test sets an axis, the mouse position or the scroll delta.
        public static void SetAxis(string axisName, float value) => s_Axes[axisName] = value;

        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        public static void SetMouseScrollDelta(Vector2 delta) => mouseScrollDelta = delta;

        // Stand-in only: lets every key and axis go.
        public static void ResetInputAxes()
        {
            // Released keys stay up until SetKey holds them again, whereas Unity resets input only
            // for one frame.
            s_KeysDownFrame.Clear();
            s_Axes.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => s_KeysDownFrame.ContainsKey(key);

        public static bool GetKeyDown(KeyCode key) => s_KeysDownFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool anyKeyDown
        {
            get
            {
                foreach (int frame in s_KeysDownFrame.Values)
                {
                    if (frame == Time.frameCount) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// An axis never set gives 0 in this stub, unlike Unity, which throws an ArgumentException
        /// for an axis not set up in the Input Manager; nor is the value smoothed here.
        /// </summary>
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out float value) ? value : 0f;
    }
}
