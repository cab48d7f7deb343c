/*
 * Turns the minimap off for local players while they are inside a character trigger and turns it
 * back on when they leave. NetworkStart first runs the enter handler for players already
 * overlapping, because no enter event fires for them. It then subscribes to later enters and
 * exits, passing this area to SetMinimapDisabled.
 */
using HawkNetworking;
using UnityEngine;

public class DisableMinimapArea : HawkNetworkSubBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        foreach (var character in characterTrigger.GetOverlappingLocalPlayers())
            OnLocalPlayerEnter(character);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
            playerController.SetMinimapDisabled(this, true);
    }

    private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
            playerController.SetMinimapDisabled(this, false);
    }
}
