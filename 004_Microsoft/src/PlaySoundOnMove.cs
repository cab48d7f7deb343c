/*
 * Plays an FMOD sound on every peer while a held object moves. The server samples the rigidbody
 * speed at random intervals and sends an unreliable RPC, and each peer plays the sound attached to
 * this object. The component stays disabled except while hands hold it, so FixedUpdate runs only
 * during a grab. The first grab runs Setup, which hooks network start and RPC registration onto
 * the DynamicObject and stops child colliders from colliding with each other.
 */
using System.Collections.Generic;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class PlaySoundOnMove : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    private const float IntervalMax = 0.5f;
    private const float IntervalMin = 1.0f;
    private const float ImpactVelocity = 1.0f;
    [SerializeField]
    private bool bIgnoreImpactOnChildren = true;
    [SerializeField]
    [EventRef]
    private string sound;
    private Rigidbody rigidbody;
    private List<RagdollHandJoint> grabbingHands = new List<RagdollHandJoint>();
    private float time;
    private float interval;
    private bool bSetup;
    private byte RPC_CLIENT_PLAY_SOUND;

    private void Awake()
    {
        // Starts disabled so that FixedUpdate does nothing until the first grab.
        enabled = false;
    }

    private void Setup()
    {
        if (bSetup)
        {
            return;
        }
        bSetup = true;
        // The interval is redrawn after every check as well, so the spacing between sounds varies.
        interval = Random.Range(IntervalMin, IntervalMax);
        rigidbody = GetComponent<Rigidbody>();
        DynamicObject dynamicObject = GetComponent<DynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.networkStart.AddCallback(NetworkStart);
            dynamicObject.registerRPCs.AddCallback(RegisterRPCs);
        }
        if (bIgnoreImpactOnChildren)
        {
            Collider[] colliders = GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; ++i)
            {
                for (int j = 0; j < colliders.Length; ++j)
                {
                    Physics.IgnoreCollision(colliders[i], colliders[j]);
                }
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_SOUND = networkObject.RegisterRPC(ClientPlaySound);
    }

    private void FixedUpdate()
    {
        // Only the server decides when a sound plays; other peers react to the RPC.
        if (networkObject == null || (networkObject != null && !networkObject.IsServer()))
        {
            return;
        }
        if (Time.time - time >= interval)
        {
            interval = Random.Range(IntervalMin, IntervalMax);
            time = Time.time;
            // A speed below 1 skips this round but has still reset the timer.
            if (rigidbody.velocity.magnitude >= ImpactVelocity)
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SOUND, RPCRecievers.All);
            }
        }
    }

    private void ClientPlaySound(HawkNetReader reader, HawkRPCInfo info)
    {
        // An empty or unset event path plays nothing.
        if (!string.IsNullOrEmpty(sound))
        {
            RuntimeManager.PlayOneShotAttached(sound, gameObject);
        }
    }

    public void SetSound(string sound)
    {
        this.sound = sound;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbingHands.Add(handJoint);
        enabled = true;
        Setup();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbingHands.Remove(handJoint);
        // Stays enabled until the last holding hand lets go.
        enabled = grabbingHands.Count > 0;
    }

    public bool IsGrabbable()
    {
        return true;
    }
}
