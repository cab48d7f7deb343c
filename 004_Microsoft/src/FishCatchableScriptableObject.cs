/*
 * Describes one catchable item for the fishing job: its icon, localized title, rarity, two
 * addressable prefabs, a difficulty asset, whether it counts as a fish, and its sound events.
 * Callers read this data through the getters. The two Play methods fire the catch outcome sounds
 * at a world position. The success sound passes the rarity to the audio event as a parameter,
 * while the failure sound plays as a plain one-shot.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using FMODUnity;
using HawkNetworking;

[CreateAssetMenu(fileName = "FishCatchableScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishCatchableScriptableObject", order = 1)]

public class FishCatchableScriptableObject : ScriptableObject
{
    [SerializeField, HawkReadOnly]
    private string assetID;

    [Header("Settings")]
    [SerializeField]
    private Sprite icon;

    [SerializeField]
    private string fishTitle;

    [SerializeField]
    private LocalizedString fishTitleLoc;

    [SerializeField]
    private FishCatchableRarity rarity;

    [SerializeField]
    private AssetReference prefabDynamic;
    [SerializeField]
    private AssetReference prefabStatic;

    [SerializeField]
    private FishDifficultyScriptableObject fishDifficulty;

    [SerializeField]
    private bool bIsAFish = true;

    [Header("Sounds")]
    [SerializeField, EventRef]
    private string movementSound = @"event:/Objects/FishingJob/Objects_Fishing_SmallFish_Movement_Loop";

    [SerializeField, EventRef]
    private string successSound = @"event:/Objects/FishingJob/Objects_Fishing_Catch_SmallFish_Success";

    [SerializeField, EventRef]
    private string failSound = @"event:/Objects/FishingJob/Objects_Fishing_Catch_SmallFish_Fail";

    /// <summary>
    /// Creates its own event instance instead of a one-shot so that the "FishRarity" parameter can
    /// be set before start. Releasing right after start lets the instance free itself once it
    /// finishes playing. An empty event path plays nothing.
    /// </summary>
    public void PlaySuccessSound(Vector3 position)
    {
        if (!string.IsNullOrEmpty(successSound))
        {
            FMOD.Studio.EventInstance inst = RuntimeManager.CreateInstance(successSound);
            // Converts the rarity enum to its underlying numeric value as a float, so the event
            // receives the enum's number and not its name.
            inst.setParameterByName("FishRarity", System.Convert.ToSingle(rarity));
            inst.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            inst.start();
            inst.release();
        }
    }

    public void PlayFailureSound(Vector3 position)
    {
        if (!string.IsNullOrEmpty(failSound))
        {
            RuntimeManager.PlayOneShot(failSound, position);
        }
    }

    public FishDifficultyScriptableObject GetFishDifficulty()
    {
        return fishDifficulty;
    }

    public FishCatchableRarity GetRarity()
    {
        return rarity;
    }

    public string GetMovementSound()
    {
        return movementSound;
    }

    public AssetReference GetDynamicPrefab()
    {
        return prefabDynamic;
    }

    public AssetReference GetStaticPrefab()
    {
        return prefabStatic;
    }

    public Sprite GetIcon()
    {
        return icon;
    }

    /// <summary>
    /// Returns the localized entry for the active locale, not the plain fishTitle string.
    /// </summary>
    public string GetFishTitle()
    {
        return fishTitleLoc.GetLocalizedString();
    }

    public string GetAssetid()
    {
        return assetID;
    }

    public bool IsAFish()
    {
        return bIsAFish;
    }
}
