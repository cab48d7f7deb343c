/*
 * Tracks which players stand on the lobby's stand buttons and marks them ready to play. It also
 * shows one of two content objects, depending on whether the lobby has a valid mode. Only the
 * server subscribes to the button press and release events, so the ready set fills only on the
 * server. A press adds the controller to the set, raises onPlayerReady and tells the controller it
 * is ready; a release reverses all three. Separately, while enabled, the component follows lobby
 * info updates to switch between the picked and not-picked content.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class LobbyReadySystem : HawkNetworkBehaviour
{
    [SerializeField]
    private PlayerStandButton[] standButtons;

    [SerializeField]
    private GameObject pickedModeContent;
    [SerializeField]
    private GameObject notPickedModeContent;

    /// <summary>
    /// Server-side ready set. Being a HashSet, a repeated press adds nothing and a release for a
    /// player not in it changes nothing.
    /// </summary>
    private HashSet<PlayerController> readyControllers = new HashSet<PlayerController>();

    public event Action<PlayerController> onPlayerReady;
    public event Action<PlayerController> onPlayerUnready;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Button subscriptions happen only on the server, so on clients the ready set stays empty
        // and ServerIsPlayerReady returns false for every player.
        if (networkObject.IsServer())
        {
            if (standButtons != null)
            {
                for (int i = 0; i < standButtons.Length; i++)
                {
                    if (standButtons[i])
                    {
                        standButtons[i].onButtonPressed += OnServerStandButtonPressed;
                        standButtons[i].onButtonUnpressed += OnServerStandButtonUnpressed;
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        if (ArcadeInstance.Instance)
        {
            ArcadeLobbyInfoInstance instance = ArcadeInstance.Instance.GetLobbyInstance();

            if (instance != null)
            {
                instance.onLobbyInfoUpdated += OnLobbyInfoUpdated;
                // Called once right away so the content matches the current lobby state instead of
                // waiting for the next update.
                OnLobbyInfoUpdated(instance.GetLobbyInfoData());
            }
        }
    }

    private void OnDisable()
    {
        if (ArcadeInstance.InstanceExists)
        {
            ArcadeLobbyInfoInstance instance = ArcadeInstance.Instance.GetLobbyInstance();

            if (instance != null)
            {
                instance.onLobbyInfoUpdated -= OnLobbyInfoUpdated;
            }
        }
    }

    private void OnLobbyInfoUpdated(ArcadeLobbyInfoData infoData)
    {
        if (ArcadeInstance.Instance)
        {
            ArcadeLobbyInfoInstance instance = ArcadeInstance.Instance.GetLobbyInstance();

            if (instance != null)
            {
                // The passed info data is not read; whether the mode is valid is asked of the
                // lobby instance on each update.
                bool bIsValidMode = instance.IsValidMode();

                if (pickedModeContent)
                {
                    pickedModeContent.SetActive(bIsValidMode);
                }

                if (notPickedModeContent)
                {
                    notPickedModeContent.SetActive(!bIsValidMode);
                }
            }
        }
    }


    private void OnServerStandButtonPressed(PlayerStandButton button, PlayerCharacter playerCharacter)
    {
        ArcadeLobbyPlayerController arcadeLobbyPlayerController = playerCharacter.GetPlayerController() as ArcadeLobbyPlayerController;

        if (arcadeLobbyPlayerController)
        {
            // The player is added before the event fires, so onPlayerReady handlers already see
            // the player as ready through ServerIsPlayerReady.
            readyControllers.Add(arcadeLobbyPlayerController);

            onPlayerReady?.Invoke(arcadeLobbyPlayerController);

            arcadeLobbyPlayerController.ServerSetReadyToPlay(true);
        }
    }

    private void OnServerStandButtonUnpressed(PlayerStandButton button, PlayerCharacter playerCharacter)
    {
        if (playerCharacter && playerCharacter.GetPlayerController())
        {
            ArcadeLobbyPlayerController arcadeLobbyPlayerController = playerCharacter.GetPlayerController() as ArcadeLobbyPlayerController;

            if (arcadeLobbyPlayerController)
            {
                readyControllers.Remove(arcadeLobbyPlayerController);

                onPlayerUnready?.Invoke(arcadeLobbyPlayerController);
                arcadeLobbyPlayerController.ServerSetReadyToPlay(false);
            }
        }
    }

    /// <summary>
    /// Answers from the server's ready set, so the result means something only on the server.
    /// </summary>
    public bool ServerIsPlayerReady(PlayerController playerController)
    {
        return readyControllers.Contains(playerController);
    }
}
