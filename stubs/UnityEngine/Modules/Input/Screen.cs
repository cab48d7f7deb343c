// Stand-in for the Unity engine (CoreModule: Screen, Resolution, FullScreenMode, Cursor, CursorLockMode): plain; a fixed 1920x1080 screen whose settings are held.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static partial class Screen
    {
        private static int s_Width = 1920;
        private static int s_Height = 1080;
        private static int s_RefreshRate = 60;

        public static int width => s_Width;
        public static int height => s_Height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = s_RefreshRate };

        /// <summary>
        /// Lists only the current resolution, where Unity returns every resolution the display
        /// supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            // Takes effect at once, where Unity applies a resolution change when the current frame
            // ends.
            s_Width = width;
            s_Height = height;
            s_RefreshRate = preferredRefreshRate;
            fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
