/*
 * Pushes overlapping players, ragdolling them, and networked objects in its triggers along the
 * trigger's forward direction tilted upward, once per physics step on the server. The component's
 * enabled flag acts as the on/off state: NetworkStart turns it off on clients, and Set switches it
 * on the server. Set also drives the fan animator locally and sends the value over an RPC so
 * clients update their own animator.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class LabVentFan : HawkNetworkBehaviour, IWobblySetBool
{
    /// <summary>
    /// Magnitude of the velocity change given to each pushed body on every physics step.
    /// </summary>
    private const float Fan_Force = 10.0f;

    private byte RPC_CLIENT_SET_ON;

    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private NetworkBehaviourTrigger behaviourTrigger;

    [SerializeField] private Animator fanAnimator;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only run if we are the server
        enabled = networkObject.IsServer();
    }

    private void FixedUpdate()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        List<PlayerCharacter> overlappingCharacters = characterTrigger.GetOverlappingPlayers();
        for (int i = 0; i < overlappingCharacters.Count; ++i)
        {
            PlayerCharacter character = overlappingCharacters[i];
            if (character)
            {
                PlayerCharacterMovement characterMovement = character.GetPlayerCharacterMovement();
                if (characterMovement)
                {
                    // The direction is forward plus half of up, scaled by Fan_Force; with forward
                    // (0,0,1) each step adds (0,5,10) to velocity. VelocityChange ignores mass.
                    Vector3 force = (Vector3.up * 0.5f + characterTrigger.transform.forward) * Fan_Force;
                    characterMovement.AddForceToBody(force, ForceMode.VelocityChange);
                }

                RagdollController ragdollController = character.GetRagdollController();
                if (ragdollController)
                {
                    // Ragdolled on every step the character stays inside the trigger.
                    ragdollController.Ragdoll();
                }
            }
        }

        // Handling network behaviour
        List<HawkNetworkBehaviour> networkBehviours = behaviourTrigger.GetNetworkBehaviours();
        // Walks backwards so that removing destroyed entries does not skip the next one.
        for (int i = networkBehviours.Count - 1; i >= 0; --i)
        {
            if (networkBehviours[i])
            {
                // Hardcoded!!! :(
                Rigidbody behaviourRigidbody = networkBehviours[i].GetComponentInChildren<Rigidbody>();
                Vector3 force = (Vector3.up * 0.5f + behaviourTrigger.transform.forward) * Fan_Force;
                behaviourRigidbody.AddForce(force, ForceMode.VelocityChange);
            }
            else
            {
                networkBehviours.RemoveAt(i);
            }
        }
    }

    public void Set(bool bValue)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // The server's animator is set directly by Set_Internal below, and ClientSetOn returns
        // early on the server, so the value is applied once there.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, bValue);
        // Disabling the component stops FixedUpdate, which ends the pushing.
        enabled = bValue;

        Set_Internal(bValue);
    }

    private void Set_Internal(bool bValue)
    {
        if (fanAnimator)
        {
            fanAnimator.SetBool("bOn", bValue);
        }
    }

    public void Toggle()
    {

    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        Set_Internal(reader.ReadBoolean());
    }
}
