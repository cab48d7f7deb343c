/*
 * Base for camera zones: when the local player's character enters or leaves the linked trigger,
 * the room is added to or removed from that player's gameplay camera. Subclasses provide
 * UpdateCamera and may override the empty SetupRoom and UnsetupRoom hooks.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class CameraRoom : HawkNetworkBehaviour
{
    /// <summary>
    /// Must be assigned in the inspector, since NetworkStart subscribes to it with no null check.
    /// </summary>
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    
    public abstract void UpdateCamera(GameplayCamera gameplayCamera);

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // Subscribing here means enter and exit events are handled only once the network object
        // has started.
        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
    }

    private void OnLocalPlayerEnter(PlayerCharacter character)
    {
        PlayerController playerController = character.GetPlayerController();

        // A character without a player controller or gameplay camera is ignored, on entry and exit
        // alike.
        if (playerController)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        
            //Add the room if we are the owner
            //This is checked internally inside the AddRoom()
            if (gameplayCamera)
            {
                gameplayCamera.AddRoom(this);
            }
        }
    }

    private void OnLocalPlayerExit(PlayerCharacter character)
    {
        PlayerController playerController = character.GetPlayerController();
        
        if (playerController)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        
            //Remove the room if we are the owner
            if (gameplayCamera)
            {
                gameplayCamera.RemoveRoom(this);
            }
        }
    }

    public virtual void SetupRoom(GameplayCamera gameplayCamera)
    {
        
    }

    public virtual void UnsetupRoom(GameplayCamera gameplayCamera)
    {
        
    }
}
