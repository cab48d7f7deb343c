/*
 * Serializable per-map record inside a mode, holding the display name, scene address, preview
 * texture reference and optional gameplay settings. ServerPlay loads the map's scene by its
 * address, on the server only.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

[Serializable]
public class ArcadeOfficalModeSceneData
{
    [SerializeField]
    private LocalizedString? mapDisplayNameLoc = null;

    [SerializeField]
    private string? sceneAddress = null;

    [SerializeField]
    private AssetReference? previewTexture = null;

    [SerializeField]
    private ArcadeGamemodeSettings? settings = null;

    public void ServerPlay()
    {
        // LoadSceneMode.Single replaces every currently loaded scene with the map's scene.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            //Load the map
            HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(sceneAddress, true, LoadSceneMode.Single));
        }
    }

    public bool IsSceneAddress(string? sceneAddress)
    {
        // Plain string equality, so the match is case-sensitive and two nulls count as equal.
        return this.sceneAddress == sceneAddress;
    }

    public AssetReference? GetPreviewTextureReference()
    {
        return previewTexture;
    }

    public ArcadeGamemodeSettings? GetSettings()
    {
        return settings;
    }

    public string GetMapDisplayName()
    {
        return mapDisplayNameLoc!.GetLocalizedString();
    }
}
