/*
 * Sends a player who enters a trigger back to one of several spawn points while the jelly car is
 * not yet built, then plays a short Jelly Man remark. The local client asks for the respawn. The
 * server checks that the sender owns the player controller, spawns the character at a random point
 * and tells the owner. The owner accepts that reply only from the host and then plays a dialog
 * picked at random.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionRespawnAreaSteeringWheel : HawkNetworkSubBehaviour
{
    byte RPC_SERVER_RESPAWN;
    byte RPC_CLIENT_ON_RESPAWNED;
    [SerializeField][WorldMission] string jellyBasementMissionGUIDStr;
    [SerializeField] WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField] MissionDialogScriptableObject[] respawnDialogs;
    [SerializeField] CameraFocusTransition jellyManCamera;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_RESPAWN = networkObject.RegisterRPC(ServerRespawn);
        RPC_CLIENT_ON_RESPAWNED = networkObject.RegisterRPC(ClientOnRespawned);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    /// <summary>
    /// Respawns when the mission is active and the car is not built, or when the mission is not
    /// active and not yet completed. Once the mission is completed, and when the GUID string does
    /// not parse, nothing happens.
    /// </summary>
    void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (Guid.TryParse(jellyBasementMissionGUIDStr, out Guid worldMissionGUID))
        {
            WorldMissionWobblyIslandJellyManBasement worldMission = WorldMissionManager.Instance.GetActiveMission<WorldMissionWobblyIslandJellyManBasement>(worldMissionGUID);
            if (worldMission)
            {
                if (!worldMission.IsJellyCarBuilt())
                {
                    ClientRespawnPlayer(playerCharacter.GetPlayerController());
                }
            }
            else
            {
                if (WorldMissionManager.Instance.IsMissionCompleted(worldMissionGUID))
                    return;

                ClientRespawnPlayer(playerCharacter.GetPlayerController());
            }
        }
    }

    void ClientRespawnPlayer(PlayerController playerController)
    {
        // Sends the controller's network ID, addressed to the controller's owner; nothing is sent
        // before the network object exists.
        if (playerController && networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_RESPAWN, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// With no dialogs configured the coroutine ends at once; otherwise it waits one second and
    /// plays one dialog, picked at random, to this player alone.
    /// </summary>
    System.Collections.IEnumerator Cutscene(PlayerController playerController)
    {
        if (respawnDialogs.Length == 0)
            yield break;

        // Wait a little bit longer so the player can look around
        yield return new WaitForSeconds(1.0f);

        int dialogIndex = UnityEngine.Random.Range(0, respawnDialogs.Length);
        MissionDialogScriptableObject dialog = respawnDialogs[dialogIndex];

        List<PlayerController> playerControllers = new List<PlayerController>() { playerController };
        yield return WorldMissionManager.Instance.PlaySimpleCutscene(this, playerControllers,
                                                                     cameraFocus: jellyManCamera,
                                                                     dialog,
                                                                     playedDialogIndex: null);
    }

    void ServerRespawn(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerNetID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetID);
        // Accepted only when the sender owns the controller named in the message, so one client
        // cannot respawn another client's player.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            if (spawnPoints.Length == 0)
                return;

            // The integer Range excludes its upper bound: with 3 spawn points the index is 0, 1 or
            // 2.
            int index = UnityEngine.Random.Range(0, spawnPoints.Length);
            PlayerCharacterSpawnPoint spawnPoint = spawnPoints[index];
            if (spawnPoint)
            {
                BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                if (gamemode)
                {
                    // The completion callback checks the controller again, because it may have
                    // been destroyed while the spawn was pending, then notifies only its owner.
                    gamemode.SpawnPlayerCharacter(playerController, x =>
                    {
                        if (playerController)
                        {
                            networkObject.SendRPC(RPC_CLIENT_ON_RESPAWNED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
                        }
                    }, spawnPoint, bOwnerFocus: true, null);
                }
            }
        }
    }
    void ClientOnRespawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replies from anyone but the host are ignored, so only the server's respawn confirmation
        // starts the cutscene.
        if (!info.sender.IsHost)
            return;

        uint playerNetID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetID);
        if (playerController)
        {
            StartCoroutine(Cutscene(playerController));
        }
    }
}
