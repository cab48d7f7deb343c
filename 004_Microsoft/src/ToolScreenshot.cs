using System;
using System.IO;
using UnityEngine;

public static class ToolScreenshot
{
    /// <summary>Saves a screenshot, superSize times the screen resolution, to the persistent data folder.</summary>
    public static void Screenshot(int superSize)
    {
        string path = Path.Combine(Application.persistentDataPath, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
        ScreenCapture.CaptureScreenshot(path, superSize);
        Debug.Log("Screenshot saved to " + path);
    }
}
