/*
 * Sends a player entering the trigger through one TeleportEnter chosen at random from the array.
 * This runs only on the server and uses a 0.1 s debounce for the same character, like
 * TeleportEnter.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

public class TeleportEnterRandom : HawkNetworkSubBehaviour
{
    [SerializeField]
    private PlayerTriggerEvent playerTrigger;

    [SerializeField]
    private TeleportEnter[] teleportEnters;

    private float previousEnterTime;
    private PlayerCharacter previousCharacter;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (playerTrigger)
        {
            playerTrigger.onPlayerEntered.AddListener(OnPlayerEntered);
        }
    }

    private void OnPlayerEntered(PlayerCharacter playerCharacter)
    {
        if (Time.time - previousEnterTime < 0.1f
            && previousCharacter == playerCharacter)
        {
            return;
        }

        if (null == this.networkObject
            || !this.networkObject.IsServer())
        {
            return;
        }

        if (teleportEnters == null
            || teleportEnters.Length == 0)
        {
            return;
        }

        // Range with int arguments excludes the maximum, so three entries give index 0, 1 or 2
        // with equal chance.
        var teleportEnter = teleportEnters[UnityEngine.Random.Range(0, teleportEnters.Length)];
        // If the chosen slot is empty, nothing happens and the debounce is not updated.
        if(teleportEnter)
        {
            previousCharacter = playerCharacter;
            previousEnterTime = Time.time;
            teleportEnter.Enter(playerCharacter.GetPlayerController());
        }
    }
}
