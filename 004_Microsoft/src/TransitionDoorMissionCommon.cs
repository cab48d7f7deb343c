/*
 * Each peer checks its mission requirements and reports changes to the server, which keeps a set
 * of connections allowed through. The door's walk-in trigger is gated by testing whether the
 * player's owning connection is in that set.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class TransitionDoorMissionCommon : HawkNetworkSubBehaviour
{
  byte RPC_SERVER_SET_ALLOWED_THROUGH = 0;


  [SerializeField] private TransitionDoor transitionDoor;
  [SerializeField] private MissionCommonComponentRequirements requirements;

  HashSet<HawkConnection> connectionsAllowedThrough;
  /// <summary>
  /// Remembers the last value sent, so the RPC goes out only when the requirement result changes.
  /// </summary>
  bool bLocallyAllowed_Sent = false;
  public override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    RPC_SERVER_SET_ALLOWED_THROUGH = networkObject.RegisterRPC(ServerSetAllowedThrough);
  }

  public override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
    transitionDoor.isPlayerAllowedThroughTrigger.AddCallback(IsPlayerAllowedThrough);
    // Evaluates once at network start with empty arguments, because this callback may already have
    // fired while networkObject was still null.
    OnVariableChanged(null, null, 0);
  }

  void OnEnable()
  {
    // Subscribed on enable; changes that arrive before network start return early, because
    // networkObject is null.
    requirements.SetupVariableChangeCallback(OnVariableChanged, false);
  }

  void OnDisable()
  {
    requirements.UnsetupVariableChangeCallback(OnVariableChanged);
  }

  void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
  {
    if (networkObject == null) return;

    if (requirements.IsRequirementsMet())
    {
      if (!bLocallyAllowed_Sent)
      {
        bLocallyAllowed_Sent = true;
        networkObject.SendRPC(RPC_SERVER_SET_ALLOWED_THROUGH, RPCRecievers.Server, true);
      }
    }
    else
    {
      if (bLocallyAllowed_Sent)
      {
        bLocallyAllowed_Sent = false;
        networkObject.SendRPC(RPC_SERVER_SET_ALLOWED_THROUGH, RPCRecievers.Server, false);
      }
    }
  }

  bool IsPlayerAllowedThrough(PlayerController controller)
  {
    // The set starts as null, so this returns false until the first ServerSetAllowedThrough call
    // creates it.
    return (connectionsAllowedThrough != null) && connectionsAllowedThrough.Contains(controller.networkObject.GetOwner());
  }

  void ServerSetAllowedThrough(HawkNetReader reader, HawkRPCInfo info)
  {
    if (connectionsAllowedThrough == null)
    {
      connectionsAllowedThrough = new();
    }

    bool bAllowedThrough = reader.ReadBoolean();
    if (bAllowedThrough)
    {
      // Entries are keyed by the sending connection, so each peer's report changes only its own
      // membership; adding a duplicate has no effect.
      connectionsAllowedThrough.Add(info.sender);
    }
    else
    {
      connectionsAllowedThrough.Remove(info.sender);
    }
  }
}
