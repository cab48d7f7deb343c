/*
 * Starts a short camera cutscene for a player whom the respawn area has just respawned. The server
 * reacts to the respawn area's event by sending an RPC only to that player's owner, carrying the
 * controller's network ID. The receiving client accepts it only from the host, looks the
 * controller up, and, if it is the local one, waits 0.2 seconds before playing the cutscene with
 * the camera focus and the respawn dialog.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DressAsClownUpstairsArea : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_RESPAWNED;

    [SerializeField]
    RespawnArea respawnArea = null;
    [SerializeField]
    CameraFocusTransition cameraFocus = null;

    [SerializeField]
    MissionDialogScriptableObject respawnedDialog = null;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RESPAWNED = networkObject.RegisterRPC(ClientRespawned);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Show the camera when the local wobbly is respawned
        respawnArea.onServerRespawnedUsingSpawnPoint += OnServerRespawned;
    }

    void OnServerRespawned(PlayerController controller)
    {
        // The receiver is the controller's owner rather than everyone, so only the respawned
        // player's machine gets the cutscene.
        networkObject.SendRPC(RPC_CLIENT_RESPAWNED, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID());
    }

    IEnumerator RespawnedCutscene(PlayerController controller)
    {
        yield return new WaitForSeconds(0.2f);
        yield return WorldMissionManager.Instance.PlaySimpleCutscene(this, new List<PlayerController>() { controller }, cameraFocus, respawnedDialog);
    }

    void ClientRespawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        // Reads back the network ID written by the server's SendRPC call.
        uint controllerId = reader.ReadUInt32();

        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(controllerId);
        // The lookup can return nothing for an unknown ID, and controllers that are not local are
        // ignored.
        if(controller && controller.IsLocal())
        {
            StartCoroutine(RespawnedCutscene(controller));
        }
    }
}
