// Stand-in for the Unity engine (ScreenCaptureModule: UnityEngine.ScreenCapture): plain; nothing is rendered, so no screenshot is written.
namespace UnityEngine
{
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize)
        {
        }
    }
}
