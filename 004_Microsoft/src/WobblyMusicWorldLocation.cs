/*
 * An audio trigger volume that tells MusicManager when the first local player enters this music
 * location and when the last one leaves. It also puts the object on the Audio layer when it wakes.
 */
using UnityEngine;

public class WobblyMusicWorldLocation : WobblyPlayerCharacterTrigger
{
    [SerializeField] private MusicWorldLocationController worldLocationController;
    
    protected override void Awake()
    {
        base.Awake();

        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnFirstLocalPlayerEnter(playerCharacter);

        // Passes the configured controller so MusicManager knows which location was entered.
        UnitySingleton<MusicManager>.Instance.InsideWorldLocation(worldLocationController);
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);
        
        UnitySingleton<MusicManager>.Instance.OutsideWorldLocation(worldLocationController);
    }
}
