/*
 * Runs the same trigger-driven, server-decided door logic with the legacy Animation component,
 * playing an open or close clip by name. Colliders in allowedMask are tracked while inside: the
 * first arrival calls SetOpen(true) and the last exit calls SetOpen(false). SetOpen runs only on
 * the server while unlocked, sends the state to all peers by RPC and applies it through
 * SetOpen_Internal. There is no per-collider filter delegate here. A BuyableHouseLock on the same
 * object, if present, locks the door shut.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

public class AutomaticAnimatedDoorLegacy : HawkNetworkSubBehaviour, IWobblySetBool
{
    [SerializeField]
    private Animation animation;
    /// <summary>
    /// Animation.Play looks clips up by name in this Animation component, so both clips must be in
    /// it.
    /// </summary>
    [SerializeField]
    private AnimationClip openClip;
    [SerializeField]
    private AnimationClip closeClip;
    [SerializeField]
    private ColliderTriggerEvent[] detectionEvents;
    [SerializeField]
    private LayerMask allowedMask;
    [SerializeField]
    private bool bIsOpen;

    private byte RPC_CLIENT_SET_OPEN;

    private List<Collider> objectsInTrigger = new List<Collider>();
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (detectionEvents != null)
        {
            for (int i = 0; i < detectionEvents.Length; i++)
            {
                detectionEvents[i].onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvents[i].onTriggerExit.AddListener(OnTriggerExited);
            }
        }

        BuyableHouseLock @lock = GetComponent<BuyableHouseLock>();
        if (@lock != null)
        {
            @lock.onLocked += OnLocked;
            @lock.onUnlocked += OnUnlocked;
            if (@lock.IsLocked())
                OnLocked();
        }

        // Plays the clip for the serialized starting state, so a door that starts open runs its
        // open clip at start.
        SetOpen_Internal(bIsOpen);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen, RPCValidateMask.None);
    }
    void OnTriggerEntered(ColliderTriggerEvent arg0, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        if (!objectsInTrigger.Contains(collider))
        {
            objectsInTrigger.Add(collider);
            if (objectsInTrigger.Count == 1)
            {
                OnFirstTriggerEntered();
            }
        }
    }

    void OnTriggerExited(ColliderTriggerEvent arg0, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        // Also drops destroyed colliders, which test false as Unity objects.
        if (objectsInTrigger.RemoveAll((Collider x) => (x == collider || !x)) > 0)
        {
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }
    void OnFirstTriggerEntered()
    {
        SetOpen(true);
    }
    void OnLastTriggerExited()
    {
        SetOpen(false);
    }
    bool bLocked;
    void OnUnlocked()
    {
        bLocked = false;
        // Trigger events keep updating the list while locked, so anyone still inside reopens the
        // door at once.
        if (objectsInTrigger.Count > 0)
        {
            SetOpen(true);
        }
    }
    void OnLocked()
    {
        // Closes before setting bLocked, because SetOpen ignores every call once bLocked is set.
        SetOpen(false);
        bLocked = true;
    }
    public void SetOpen(bool bIsOpen)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (bLocked)
            return;
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.All, bIsOpen);
        SetOpen_Internal(bIsOpen);
    }
    void SetOpen_Internal(bool bIsOpen)
    {
        this.bIsOpen = bIsOpen;

        // If any reference is missing nothing plays, but bIsOpen is still updated, so Toggle keeps
        // working.
        if (animation && openClip && closeClip)
        {
            animation.Play(bIsOpen ? openClip.name : closeClip.name);
        }
    }

    public void Set(bool bValue)
    {
        SetOpen(bValue);
    }

    public void Toggle()
    {
        SetOpen(!bIsOpen);
    }

    void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this state in SetOpen before sending the RPC.
        if (networkObject.IsServer())
        {
            return;
        }
        SetOpen_Internal(reader.ReadBoolean());
    }
}
