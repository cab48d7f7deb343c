/*
 * A grabbable flashlight that is on while at least one hand holds it and off when the last hand
 * lets go. Only the server decides. It sends the new state with a network timestep to all
 * receivers and applies it itself, while clients apply it from the RPC and drop messages older
 * than the last one seen.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class FlashLight : HawkNetworkSubBehaviour, IGrabInteract, ModWobblyLife.IModGrabbable
{
    [SerializeField] DynamicLight dynamicLight;
    [SerializeField, FMODUnity.EventRefAttribute] string onSound = null, offSound = null;
    [SerializeField] GameObject onGameObject, offGameObject;

    byte RPC_CLIENT_SET_ON;
    bool bOn = false;
    /// <summary>
    /// Timestep of the newest state a client has applied, used to ignore late packets.
    /// </summary>
    ulong lastTimestep;

    List<RagdollHandJoint> grabbers = new List<RagdollHandJoint>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    #region Grab Interact
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Only the first grab switches the light on; the hand is added afterwards, so Count still
        // shows the state before this grab.
        if (grabbers.Count == 0)
        {
            ServerSetOn(true);
        }

        grabbers.Add(handJoint);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Remove returns false for a hand that was never recorded, so a stray release cannot
        // switch the light off.
        if (grabbers.Remove(handJoint))
        {
            if (grabbers.Count == 0)
            {
                ServerSetOn(false);
            }
        }
    }

    public bool IsGrabbable()
    {
        return true;
    }
    #endregion

    void ServerSetOn(bool bOn)
    {
        // Clients return here, so their grabs change the light only through the server's RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bOn == bOn)
        {
            return;
        }

        // Writes the timestep and then the state; ClientSetOn must read them in that order. The
        // server returns early there, so it applies the state once, through SetOn_Internal.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);
        SetOn_Internal(bOn);
    }

    void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        ulong timeStep = reader.ReadUInt64();

        // Equal timesteps are still applied; only older ones are dropped.
        if(lastTimestep > timeStep)
        {
            return;
        }

        lastTimestep = timeStep;
        bool bOn = reader.ReadBoolean();

        SetOn_Internal(bOn);
    }

    /// <summary>
    /// Changes the light, sound and on/off objects on every call, so it is guarded by the
    /// unchanged-state check in ServerSetOn.
    /// </summary>
    void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        dynamicLight.gameObject.SetActive(bOn);

        if (bOn)
        {
            if (string.IsNullOrEmpty(onSound) == false)
            {
                FMODUnity.RuntimeManager.PlayOneShotAttached(onSound, gameObject);
            }
        }
        else
        {
            if (string.IsNullOrEmpty(offSound) == false)
            {
                FMODUnity.RuntimeManager.PlayOneShotAttached(offSound, gameObject);
            }
        }

        if (onGameObject)
        {
            onGameObject.SetActive(bOn);
        }

        if (offGameObject)
        {
            offGameObject.SetActive(!bOn);
        }
    }

}
