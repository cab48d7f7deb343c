/*
 * Tracks one player's arcade lobby status (ready flag, mod download percentage, error and refusal
 * flags) in an ArcadeLobbyPlayer and replicates it from the server to every client. The server
 * learns download progress through the lobby info's onServerPlayerModDownloadUpdate event,
 * subscribed in OnEnable and seeded once in NetworkStart, and writes it through the ServerSet
 * methods. Each change marks the state dirty; a coroutine batches changes and sends one RPC with a
 * timestep, which clients apply only if it is not older than their last one. Listeners of
 * onArcadePlayerUpdated are notified on the server after each send and on clients after each
 * accepted update.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;



public class ArcadeLobbyPlayerController : PlayerController
{
    public delegate void OnArcadePlayerUpdatedCallback(ArcadeLobbyPlayerController controller, ArcadeLobbyPlayer arcadePlayer);
    
    byte RPC_CLIENT_UPDATE_ARCADE_PLAYER;
    
    public OnArcadePlayerUpdatedCallback onArcadePlayerUpdated;
    
    ArcadeLobbyInfoInstance lobbyInfo;
    
    Coroutine serverOnArcadePlayerDirtyCoroutine;
    bool serverOnArcadePlayerDirty;
    
    /// <summary>
    /// Timestep of the last applied update; it starts at zero, so the first update always passes.
    /// </summary>
    ulong arcadePlayerTimestep;
    ArcadeLobbyPlayer arcadePlayer = new ArcadeLobbyPlayer();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_UPDATE_ARCADE_PLAYER = networkObject.RegisterRPC(ClientUpdateArcadePlayer);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Pulls the owner's current progress once here rather than waiting for the next event.
        if (lobbyInfo && networkObject.IsServer())
        {
            HawkConnection connection = networkObject.GetOwner();
            ModDownloadProgressData progress = lobbyInfo.ServerGetConnectionModDownloadProgress(connection);
            OnServerPlayerModDownloadUpdate(connection, progress);
        }
    }

    void OnEnable()
    {
        lobbyInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
        if (lobbyInfo)
        {
            lobbyInfo.onServerPlayerModDownloadUpdate += OnServerPlayerModDownloadUpdate;
        }
    }

    void OnDisable()
    {
        if (lobbyInfo)
        {
            lobbyInfo.onServerPlayerModDownloadUpdate -= OnServerPlayerModDownloadUpdate;
        }
    }

    void OnServerPlayerModDownloadUpdate(HawkConnection connection, ModDownloadProgressData progressData)
    {
        // The event fires for every connection; only the connection that owns this controller is
        // applied.
        if (networkObject == null || networkObject.GetOwner() != connection)
        {
            return;
        }
        
        ServerSetDownloadPercentage(progressData.progress);
        ServerSetError(progressData.bError);
        ServerSetRefusedToDownload(progressData.bRefusedDownload);
    }

    public void ServerSetReadyToPlay(bool bReadyToPlay)
    {
        // Comparing before the server check means an unchanged value never marks the state dirty.
        if (arcadePlayer.bReadyToPlay == bReadyToPlay)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        arcadePlayer.bReadyToPlay = bReadyToPlay;
        ServerOnArcadePlayerDirty();
    }
    
    public void ServerSetDownloadPercentage(float downloadPercentage)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        // Progress is stored scaled by 100 and truncated to sbyte: 0.5 becomes 50, 0.999 becomes
        // 99. There is no equality check here, so every call marks the state dirty.
        arcadePlayer.downloadPercentage = (sbyte)(downloadPercentage * 100f);
        ServerOnArcadePlayerDirty();
    }

    public void ServerSetError(bool bError)
    {
        if (arcadePlayer.bError == bError)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        arcadePlayer.bError = bError;
        ServerOnArcadePlayerDirty();
    }

    public void ServerSetRefusedToDownload(bool bDownloadRefused)
    {
        if (arcadePlayer.bDownloadRefused == bDownloadRefused)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        arcadePlayer.bDownloadRefused = bDownloadRefused;
        ServerOnArcadePlayerDirty();
    }

    void ServerOnArcadePlayerDirty()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        serverOnArcadePlayerDirty = true;
        // Only one coroutine runs at a time; further changes just set the flag and are carried by
        // the pending send. If the GameObject is inactive, no send is scheduled until a later
        // change arrives while it is active.
        if (serverOnArcadePlayerDirtyCoroutine == null && gameObject.activeInHierarchy)
        {
            serverOnArcadePlayerDirtyCoroutine = StartCoroutine(ServerOnArcadePlayerDirtyDelayedCoroutine());
        }
    }

    IEnumerator ServerOnArcadePlayerDirtyDelayedCoroutine()
    {
        while (serverOnArcadePlayerDirty)
        {
            // Waiting 0.1 s merges changes made in that window into one RPC; the payload is
            // serialized at send time, so it carries the latest values.
            yield return new WaitForSeconds(0.1f);
            // Sent with the server's current timestep, which clients use to order updates.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_ARCADE_PLAYER, true, RPCRecievers.AllBuffered, 
                HawkNetworkManager.DefaultInstance.GetTimestep(), 
                arcadePlayer.SerializeNonAlloc());

            OnArcadePlayerUpdated();
            
            // The flag is cleared after the send, so the loop normally runs once; the handle is
            // reset below so the next change starts a new coroutine.
            serverOnArcadePlayerDirty = false;
        }

        serverOnArcadePlayerDirtyCoroutine = null;
    }

    void OnArcadePlayerUpdated()
    {
        onArcadePlayerUpdated?.Invoke(this, arcadePlayer);
    }

    void ClientUpdateArcadePlayer(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only updates sent by the host are accepted.
        if (!info.sender.IsHost)
        {
            return;
        }
        
        ulong playerUpdateTimestep = reader.ReadUInt64();
        // Strictly older updates are dropped; an equal timestep is applied again.
        if (arcadePlayerTimestep > playerUpdateTimestep)
        {
            return;
        }

        arcadePlayerTimestep = playerUpdateTimestep;
        arcadePlayer.Deserialize(reader.ReadBytesAndSize());
        
        OnArcadePlayerUpdated();
    }

    public bool IsArcadePlayerDownloaded()
    {
        // Needs a stored value of at least 110, so a progress of 1.0 (stored as 100) is not
        // enough; any error or refusal also makes this false.
        return arcadePlayer.downloadPercentage >= 110 && !IsArcadePlayerDownloadFailed();
    }

    public bool IsArcadePlayerDownloadFailed()
    {
        return arcadePlayer.bError || arcadePlayer.bDownloadRefused;
    }

    public bool IsArcadePlayerReady()
    {
        return arcadePlayer.bReadyToPlay;
    }

    public bool IsArcadePlayerReadyToPlay()
    {
        // Ready to play needs both the ready flag and a completed, non-failed download.
        return IsArcadePlayerReady() && IsArcadePlayerDownloaded();
    }

    public ArcadeLobbyPlayer GetArcadeLobbyPlayer()
    {
        return arcadePlayer;
    }
}
