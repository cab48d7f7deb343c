/*
 * Lets a player watch other players while it has no character. The server sets the spectating
 * state, blocks respawning, destroys the character and picks a target by stepping through
 * GameInstance's player list. It subscribes to the target's camera focus and destroy events, so
 * the spectator's camera follows the target and moves on when the target goes. The owner receives
 * the flag and the target's network ID by RPC and drives the spectate canvas, which may be
 * assigned after those RPCs arrive.
 */
using HawkNetworking;

public class PlayerControllerSpectate : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_SET_SPECTATING;
    byte RPC_SERVER_CHANGE_SPECTATOR;
    byte RPC_CLIENT_SET_SPECTATOR;

    bool bSpectating;
    PlayerController playerController;
    /// <summary>
    /// On the server, the target whose events are subscribed; on the owner, the target resolved
    /// from the RPC.
    /// </summary>
    PlayerController currentSpectating;
    UIPlayerBasedGameplaySpectateCanvas spectateCanvas;

    /// <summary>
    /// Pending wait for a target's network object; it is stopped when a newer target arrives, so an
    /// older one cannot overwrite it.
    /// </summary>
    UnityEngine.Coroutine currentSpectatingCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SPECTATING = networkObject.RegisterRPC(ClientSetSpectating, RPCValidateMask.Server);
        RPC_SERVER_CHANGE_SPECTATOR = networkObject.RegisterRPC(ServerChangeSpectator, RPCValidateMask.Server | RPCValidateMask.Owner);
        RPC_CLIENT_SET_SPECTATOR = networkObject.RegisterRPC(ClientSetSpectator, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerController = GetComponent<PlayerController>();
        playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
    }

    /// <summary>
    /// Removes the event subscriptions from the current target, so the target holds no callbacks
    /// into this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if(currentSpectating)
        {
            OnServerUnassignedSpectator(currentSpectating);
        }
    }

    void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        if (playerBasedUI)
        {
            spectateCanvas = playerBasedUI.GetUIGameplayCanvas().GetSpectateCanvas();
        }

        // Spectating may have started before the UI existed, so the canvas is shown now.
        if(bSpectating)
        {
            SetSpectating_Internal(true);
        }
    }

    public void ClientNextSpectator()
    {
        // Owner or server only; the server chooses the actual target.
        if (networkObject == null || (!networkObject.IsOwner() && !networkObject.IsServer()))
            return;

        networkObject.SendRPC(RPC_SERVER_CHANGE_SPECTATOR, RPCRecievers.Server, true);
    }

    public void ClientPreviousSpectator()
    {
        if (networkObject == null || (!networkObject.IsOwner() && !networkObject.IsServer()))
            return;

        networkObject.SendRPC(RPC_SERVER_CHANGE_SPECTATOR, RPCRecievers.Server, false);
    }

    /// <summary>
    /// Server entry point; a repeated call with the same value does nothing. Starting blocks
    /// respawns with this component as the handle, destroys the character and picks a target;
    /// stopping asks for a respawn.
    /// </summary>
    public void ServerSetSpectating(bool bSpectating)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (this.bSpectating == bSpectating)
            return;

        this.bSpectating = bSpectating;
        networkObject.SendRPC(RPC_CLIENT_SET_SPECTATING, RPCRecievers.Owner, bSpectating);

        if (playerController)
        {
            playerController.SetAllowedToRespawn(this, !bSpectating);
            if (bSpectating)
            {
                playerController.ServerDestoryPlayerCharacter(false, false);
            }
        }

        if (bSpectating)
        {
            // ClientNextSpectator passes its checks here because this runs on the server.
            ClientNextSpectator();
        }
        else
        {
            playerController.ClientRequestRespawn();
        }
    }

    void SetSpectating_Internal(bool bSpectating)
    {
        if (spectateCanvas)
        {
            if (bSpectating)
            {
                spectateCanvas.Show();

                // Incase we have the player before we get to creat the UI
                if (currentSpectating)
                {
                    spectateCanvas.SetSpectating(currentSpectating);
                }
            }
            else
            {
                spectateCanvas.Hide();
            }
        }
    }

    void OnServerCurrentSpectatorChangedCamera(PlayerController spectatingController, CameraFocus cameraFocus)
    {
        if(bSpectating)
        {
            playerController.SetOwnerCameraFocus(cameraFocus, true);
        }
    }

    void OnServerCurrentSpectatorDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        if(bSpectating)
        {
            ClientNextSpectator();
        }
    }

    void OnSpectatorChanged(PlayerController previousSpectating, PlayerController currentSpectating)
    {

    }

    void ClientSetSpectator(HawkNetReader reader, HawkRPCInfo info)
    {
        // A new message replaces any target that is still waiting to resolve.
        if (currentSpectatingCoroutine != null)
            StopCoroutine(currentSpectatingCoroutine);

        bool spectating = reader.ReadBoolean();
        if(spectating)
        {
            currentSpectatingCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerController>(reader.ReadUInt32(), (playerController) =>
            {
                PlayerController previousSpectating = currentSpectating;
                currentSpectating = playerController;
                OnSpectatorChanged(previousSpectating, currentSpectating);

                if(spectateCanvas)
                {
                    spectateCanvas.SetSpectating(playerController);
                }
            }));
        }
        else
        {
            OnSpectatorChanged(currentSpectating, null);
            currentSpectating = null;

            if (spectateCanvas)
            {
                spectateCanvas.SetSpectating(currentSpectating);
            }
        }
    }

    void OnServerAssignedSpectator(PlayerController spectator)
    {
        if(spectator)
        {
            spectator.onCameraFocusChanged += OnServerCurrentSpectatorChangedCamera;
            spectator.onDestroy.AddCallback(OnServerCurrentSpectatorDestroyed);

            if (playerController)
            {
                if (spectator.GetCurrentCameraFocus())
                {
                    playerController.SetOwnerCameraFocus(spectator.GetCurrentCameraFocus(), true);
                }
            }
        }
    }

    void OnServerUnassignedSpectator(PlayerController spectator)
    {
        if (spectator)
        {
            spectator.onCameraFocusChanged -= OnServerCurrentSpectatorChangedCamera;
            spectator.onDestroy.RemoveCallback(OnServerCurrentSpectatorDestroyed);
        }
    }

    /// <summary>
    /// Runs on the server for next or previous requests. It unhooks the old target, then walks the
    /// player list in the requested direction, wrapping at both ends. It takes the first controller
    /// that has a character and is not this player, checking at most Count entries.
    /// </summary>
    void ServerChangeSpectator(HawkNetReader reader, HawkRPCInfo info)
    {
        OnServerUnassignedSpectator(currentSpectating);

        bool nextPlayer = reader.ReadBoolean();
        var playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();

        if (playerControllers.Count == 0)
            return;

        // A target not in the list, including none, starts the search at index 0 in either
        // direction. Example with three players, current index 2 and next: 3 wraps to 0, then 1,
        // then 2. For previous from index 0, -1 becomes 2.
        int lastSpectatingIndex = playerControllers.IndexOf(currentSpectating);
        int iterationCount = 0;
        PlayerController foundSpectator = null;

        // Start from invalid node and search forward

        if (lastSpectatingIndex < 0)
            lastSpectatingIndex = 0;
        else if (nextPlayer)
            lastSpectatingIndex++;
        else
            lastSpectatingIndex--;

        // clamp 0->playerControllers.Count
        do
        {
            if (lastSpectatingIndex < 0)
                lastSpectatingIndex = playerControllers.Count - 1;

            // The modulo wraps an index past the end back to 0.
            lastSpectatingIndex = lastSpectatingIndex % (playerControllers.Count);

            var currentPlayerController = playerControllers[lastSpectatingIndex];
            if (currentPlayerController && currentPlayerController.GetPlayerCharacter() && currentPlayerController != playerController)
            {
                foundSpectator = currentPlayerController;
            }

            iterationCount++;

            if (nextPlayer)
                lastSpectatingIndex++;
            else
                lastSpectatingIndex--;

        } while (iterationCount < playerControllers.Count && !foundSpectator);


        // With no candidate the owner is told to clear its target, and currentSpectating becomes
        // null.
        if(foundSpectator)
        {
            OnServerAssignedSpectator(foundSpectator);
        }

        if(foundSpectator)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SPECTATOR, RPCRecievers.Owner, true, foundSpectator.networkObject.GetNetworkID());
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SPECTATOR, RPCRecievers.Owner, false);
        }

        currentSpectating = foundSpectator;
    }

    /// <summary>
    /// The owner mirrors the server's flag and shows or hides the canvas.
    /// </summary>
    void ClientSetSpectating(HawkNetReader reader, HawkRPCInfo info)
    {
        bSpectating = reader.ReadBoolean();
        SetSpectating_Internal(bSpectating);
    }

    public PlayerController GetSpectatingPlayer()
    {
        return currentSpectating;
    }

    public bool IsSpectating()
    {
        return bSpectating;
    }
}
