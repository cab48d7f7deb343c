/*
 * Opens an AutomaticDoor for players who meet the mission requirements, using a request from
 * client to server. When a client's own player enters characterTrigger, that client checks the
 * requirements and sends its controller's network ID to the server. The server keeps a list of the
 * players the door is open for. It opens the door for the first player and closes it when the last
 * listed player exits.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class AutomaticDoorMissionCommon : HawkNetworkSubBehaviour
{
    [SerializeField]
    private AutomaticDoor automaticDoor;

    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    private byte RPC_SERVER_OPEN;

    /// <summary>
    /// Used only on the server: ServerOpen fills it and OnServerPlayerExit drains it.
    /// </summary>
    private List<PlayerController> serverOpenForPlayers = new List<PlayerController>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_OPEN = networkObject.RegisterRPC(ServerOpen);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        characterTrigger.onServerPlayerExit += OnServerPlayerExit;
    }
    void OnLocalPlayerEnter(PlayerCharacter character)
    {
        if (!HasMetRequirements())
            return;
        PlayerController controller = character.GetPlayerController();
        if (!controller) return;
        networkObject.SendRPC(RPC_SERVER_OPEN, RPCRecievers.Server, controller.networkObject.GetNetworkID());
    }
    void OnServerPlayerExit(PlayerCharacter character)
    {
        // Players who were never added return false here, so their exit cannot close the door.
        if (serverOpenForPlayers.Remove(character.GetPlayerController()))
        {
            if(serverOpenForPlayers.Count == 0)
            {
                automaticDoor.Set(false);
            }
        }
    }
    /// <summary>
    /// Null or empty requirements count as met.
    /// </summary>
    bool HasMetRequirements()
    {
        if(requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }
        return true;
    }
  
    void ServerOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Rejects controllers the sender does not own, so each client can only ask on behalf of
        // its own player.
        if (controller && controller.networkObject.GetOwner() == info.sender)
        {
            if (serverOpenForPlayers.Contains(controller))
                return;
            if (!controller.GetPlayerCharacter())
                return;
            // Only the first player triggers Set(true); later players just join the list.
            if (serverOpenForPlayers.Count == 0)
            {
                automaticDoor.Set(true);
            }
            serverOpenForPlayers.Add(controller);
        }
    }
}
