/*
 * Holds one player's control and display settings with a version stamp; data whose version differs
 * from the current one is reset to defaults on load.
 */
using System;

[Serializable]
public class SavePlayerSettingsData : ISaveGame
{
    private const int CurrentVersion = 2;

    public int version;

    public float sensitivity = 0.8f;
    public bool bLookInvertY = false;
    public bool bUseEasyGrab = true;
    public float controllerVibration = 1.0f;
    public float fov = 60.0f;
    public bool bLockMinimapRotation = false;

    public void Default()
    {
        sensitivity = 0.8f;
        bLookInvertY = false;
        fov = 60.0f;
        bUseEasyGrab = true;
        controllerVibration = 1.0f;
        bLockMinimapRotation = false;
    }

    public void PreSave()
    {
        version = CurrentVersion;
    }

    public void PostLoad()
    {
        // Example: data saved with version 1 becomes version 2 with every setting reset by
        // Default, while data at version 2 keeps its loaded values.
        if (version != CurrentVersion)
        {
            version = CurrentVersion;

            Default();
        }
    }

    public bool IsValid()
    {
        return true;
    }
}
