using System;
using UnityEngine;

/// <summary>
/// One wheel of the emote wheel (the main wheel or a sub wheel): found by its key, shown or hidden
/// by activating its root, and scaled by the open and close animations.
/// </summary>
[Serializable]
public class EmoteWheelData
{
    private const string MainMenuKey = "Main";

    public string key;
    public RectTransform wheelTransform;

    public bool IsKey(string key)
    {
        return this.key == key;
    }

    public bool IsMainMenu()
    {
        return key == MainMenuKey;
    }

    public void Show()
    {
        if (wheelTransform)
        {
            wheelTransform.gameObject.SetActive(true);
        }
    }

    public void Hide()
    {
        if (wheelTransform)
        {
            wheelTransform.gameObject.SetActive(false);
        }
    }

    public void SetScale(float scale)
    {
        if (wheelTransform)
        {
            wheelTransform.localScale = Vector3.one * scale;
        }
    }
}
