/*
 * Switches a worn weather data hat on while the local player stands in this trigger, and off when
 * they leave. Entering also subscribes to the character's clothes-changed event, so a hat put on
 * inside the area is picked up; leaving unsubscribes. The hat is toggled only when the player
 * wears the configured clothing item and every scan requirement is met. The active hat is given a
 * reference to this area. CompleteLocally applies the mission variable setters under the same
 * requirement check.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WeatherResearchDataHatArea : WobblyPlayerCharacterTrigger
{
    [SerializeField]
    private MissionCommonVarSetter[] scannedSetVars;

    [SerializeField]
    private MissionCommonComponentRequirement[] scanRequirements;

    [SerializeField]
    private AssetReference requiredClothingPrefab;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);

        if(playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if(characterCustomize)
            {
                SetDataHatActive(characterCustomize, true);
                // This must be removed on exit with the same handler; the unsubscribe in
                // OnLocalPlayerExit mirrors it.
                characterCustomize.onClothesChanged += OnCharacterClothesChanged;
            }
        }
    }

    protected override void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerExit(playerCharacter);

        if(playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                SetDataHatActive(characterCustomize, false);
                characterCustomize.onClothesChanged -= OnCharacterClothesChanged;
            }
        }
    }

    /// <summary>
    /// Resolves the configured clothing asset to its GUID, then looks for that piece on the
    /// character. The requirement check gates both directions, so a hat switched on while the
    /// requirements held stays on at exit if they no longer hold.
    /// </summary>
    private void SetDataHatActive(CharacterCustomize characterCustomize, bool bActive)
    {
        ClothingAssetReference clothingReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(requiredClothingPrefab);
        if(clothingReference != null)
        {
            ClothingPiece hatClothing = characterCustomize.GetWearingClothingPiece(clothingReference.clothingGuid);
            if(hatClothing && HasMetScanRequirements())
            {
                ClothingWeatherDataHat weatherDataHat = hatClothing.GetComponent<ClothingWeatherDataHat>();
                if(weatherDataHat)
                {
                    weatherDataHat.SetIsActive(bActive);
                    if (bActive)
                    {
                        weatherDataHat.SetHatArea(this);
                    }
                    else
                    {
                        weatherDataHat.SetHatArea(null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-runs activation with true on any clothing change, so a hat put on inside the area turns
    /// on. A removed hat is not found, so nothing is switched off here.
    /// </summary>
    private void OnCharacterClothesChanged(CharacterCustomize characterCustomize)
    {
        SetDataHatActive(characterCustomize, true);
    }

    public void CompleteLocally()
    {
        // Player is only complete station when standing inside of it!
        
        if(scannedSetVars != null && HasMetScanRequirements())
        {
            foreach(MissionCommonVarSetter setter in scannedSetVars)
            {
                setter.Apply(true);
            }
        }
    }

    /// <summary>
    /// Null entries are skipped, and a null or empty array counts as met. The first unmet
    /// requirement returns false.
    /// </summary>
    private bool HasMetScanRequirements()
    {
        if(scanRequirements != null)
        {
            foreach (MissionCommonComponentRequirement req in scanRequirements)
            {
                if(req)
                {
                    if(!req.IsRequirementsMet())
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }
}
