/*
 * Turns the tap's particle on while at least one player hand grabs the tap, and off when the last
 * hand lets go. It counts the grabbing hand joints and broadcasts each on/off change to all peers
 * through one registered RPC. The particle is only started or stopped inside that RPC handler.
 */
using HawkNetworking;
using ModWobblyLife;
using System.Collections.Generic;
using UMod;
using UnityEngine;


public class WaterFountainTap : StaticObject, IGrabInteract, IModGrabbable
{
    [SerializeField]
    private BaseParticle tapParticle;

    private List<RagdollHandJoint> touchingJoints = new List<RagdollHandJoint>();

    private byte RPC_CLIENT_SET_PARTICLE_ON;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_PARTICLE_ON = networkObject.RegisterRPC(ClientSetParticleOn);
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if(networkObject == null)
        {
            return;
        }

        // Only the first grab, going from zero joints to one, sends "on". Later grabs only add to
        // the list.
        if(touchingJoints.Count == 0)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PARTICLE_ON, true, RPCRecievers.All, new object[] { true });
        }

        touchingJoints.Add(handJoint);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if(networkObject == null)
        {
            return;
        }

        // Remove drops one matching joint. "Off" is sent when the list becomes empty, e.g. two
        // hands grab and the tap stays on until both have released.
        touchingJoints.Remove(handJoint);

        if(touchingJoints.Count == 0)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PARTICLE_ON, true, RPCRecievers.All, new object[] { false });
        }
    }

    public bool IsGrabbable()
    {
        return true;
    }

    private void ClientSetParticleOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // This reads the single bool that the sender packed in its object array.
        bool bOn = reader.ReadBoolean();

        if(tapParticle)
        {
            if(bOn)
            {
                tapParticle.Play();
            }
            else
            {
                tapParticle.Stop();
            }
        }
    }
}
