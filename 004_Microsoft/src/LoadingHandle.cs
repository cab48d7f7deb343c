/*
 * Holds one request to keep the loading screen up: the owning object, an optional completion check
 * and whether loading music may play. The loading canvas queues these and polls Invoke to decide
 * when each may leave.
 */
using FMODUnity;
using PELLANOR.DWP2.WaterData;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadingHandle
{
    private object handle;

    private Func<bool> loadFunc;

    private bool bMusic;

    public LoadingHandle(object handle, Func<bool> loadFunc = null, bool bMusic = true)
    {
        this.handle = handle;
        this.loadFunc = loadFunc;
        this.bMusic = bMusic;
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so a destroyed owner counts as finished. So
    /// does an owner that is not a UnityEngine.Object at all. Without a check, the handle stays
    /// until HideLoadingScreen removes it.
    /// </summary>
    public bool Invoke()
    {
        if (handle == null)
        {
            return true;
        }
        if (handle as UnityEngine.Object == null)
        {
            return true;
        }

        if (loadFunc != null)
        {
            return loadFunc();
        }

        return false;
    }

    public bool IsHandle(object handle)
    {
        return this.handle == handle;
    }

    public bool IsMusicAllowed()
    {
        return bMusic;
    }
}

public class UILoadingCanvasInstance : UnitySingleton<UILoadingCanvas>
{

}
