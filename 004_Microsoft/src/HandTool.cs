/*
 * Marks a held object as one or more kinds of hand tool and limits how often it can hit. A hit
 * accepted on the server sends an unreliable rumble RPC to the owner of each player controller
 * whose hand grabs the object's DynamicObject. The receiver plays the rumble only if that
 * controller is local.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class HandTool : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Values are powers of two so they can be combined as flags; All sets every bit of a positive
    /// int, so it shares a bit with every nonzero type.
    /// </summary>
    public enum HandToolType
    {
        None    = 0,
        Pickaxe = 1,
        Hatchet = 2,
        Hammer  = 4,
        Chisel  = 8,
        Wrench  = 16,
        All     = int.MaxValue,
    }
    [SerializeField]
    private HandToolType toolType;
    [SerializeField]
    private PlayerRumbleDataScriptableObject hitRumble;
    
    private float timeSinceLastHit;
    private byte RPC_CLIENT_PLAY_HIT_RUMBLE;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_HIT_RUMBLE = networkObject.RegisterRPC(ClientPlayHitRumble, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
   
    public bool TryHit()
    {
        float currentTimer = Time.time;
        // A half-second cooldown: hits at 1.0 and 1.3 allow only the first, and a hit at 1.5 is
        // allowed again.
        const float hitTimer = .5f;
        if(currentTimer - timeSinceLastHit >= hitTimer)
        {
            timeSinceLastHit = currentTimer;
            // The cooldown is tracked on every peer, but only the server sends the rumble.
            ServerTryPlayRumble();
            return true;
        }
        return false;
    }

    private void ServerTryPlayRumble()
    {
        
        //if this object is held by somebody play some rumble on that player controller
        
        if (networkObject != null && hitRumble && networkObject.IsServer())
        {
            DynamicObject dynamicObject = networkObject.GetNetworkBehaviour() as DynamicObject;
            if(dynamicObject)
            {
                List<RagdollHandJoint> grabbers = dynamicObject.GetGrabbers();
                if(grabbers != null)
                {
                    foreach(RagdollHandJoint joint in grabbers)
                    {
                        if(joint)
                        {
                            PlayerCharacter character = joint.GetPlayerCharacter();
                            if(character)
                            {
                                PlayerController controller = character.GetPlayerController();
                                if(controller)
                                {
                                    // Sent only to the controller's owner, with the controller's
                                    // network ID so the receiver can find it.
                                    networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_HIT_RUMBLE, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID());
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    private void ClientPlayHitRumble(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the local player whose controller matches feels the rumble.
        if (controller && controller.IsLocal() && hitRumble)
        {
            hitRumble.PlayOneShot(controller);
        }
    }
    public bool IsToolType(HandToolType handToolType)
    {
        // For example, Hammer|Chisel (12) & Chisel (8) is 8, so true; None never matches.
        return (toolType & handToolType) != 0;
    }

    public HandToolType GetToolType()
    {
        return toolType;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }
}
