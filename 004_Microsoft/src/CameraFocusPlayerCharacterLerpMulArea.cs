/*
 * While a local player's character is inside the trigger, its camera-focus lerp multiplier is set
 * to lerpMul, and leaving resets it. NetworkStart applies the multiplier to players already
 * overlapping before subscribing, so players inside at startup are covered too.
 */
using HawkNetworking;
using UnityEngine;

public class CameraFocusPlayerCharacterLerpMulArea : HawkNetworkBehaviour
{
    [SerializeField]
    float lerpMul = 10.0f;
    [SerializeField]
    WobblyPlayerCharacterTrigger characterTrigger;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only enter events are subscribed below, so players who are already inside would
        // otherwise never receive the multiplier.
        foreach(PlayerCharacter character in characterTrigger.GetOverlappingLocalPlayers())
        {
            OnLocalPlayerEnter(character);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
    }

    void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CameraFocusPlayerCharacter cameraFocus = playerCharacter.GetComponent<CameraFocusPlayerCharacter>();
            if (cameraFocus)
            {
                cameraFocus.SetLerpMul(lerpMul);
            }
        }
    }
    void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CameraFocusPlayerCharacter cameraFocus = playerCharacter.GetComponent<CameraFocusPlayerCharacter>();
            if (cameraFocus)
            {
                cameraFocus.ResetLerpMul();
            }
        }
    }
}
