/*
 * Drives a door's Animator from the server: the door stays open while at least one collider
 * belonging to an Elevator is inside the trigger and the predicate holds. StartMoving and
 * StopMoving begin and end a movement sound on the calling peer. On the server they also pass the
 * change to the other peers, which play it locally without sending it on.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

[RequireComponent(typeof(Animator))]
public class TempleLiftElevatorSecretDoor : StaticObject
{
    private byte RPC_CLIENT_SET_MOVING;

    [SerializeField, EventRef]
    private string sound = "event:/Objects/Temple/Objects_TempleLiftPlatform";

    [SerializeField]
    private ColliderTriggerEvent onColliderTriggerEvent;

    [SerializeField]
    private PredicateComponent predicateComponent;

    private Animator animator;

    private bool bOpen;

    private EventInstance eventInstance;

    /// <summary>
    /// Elevator colliders now inside the trigger. An elevator with several colliders adds one entry
    /// per collider, and each exit removes one entry.
    /// </summary>
    private List<Collider> colliders = new List<Collider>();

    protected override void Awake()
    {
        base.Awake();

        this.animator = GetComponent<Animator>();

        if (onColliderTriggerEvent != null)
        {
            onColliderTriggerEvent.onTriggerEnter.AddListener(OnColliderEnter);
            onColliderTriggerEvent.onTriggerExit.AddListener(OnColliderExit);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (animator)
        {
            // Only the server runs the Animator; clients keep it disabled.
            animator.enabled = networkObject.IsServer();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClinetSetMoving);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (eventInstance.isValid())
        {
            // Stops and frees any sound still playing when the door is destroyed.
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void Update()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        // Checked every frame on the server; SetOpen ignores repeated values, so the animator is
        // only touched when the state changes.
        SetOpen(colliders.Count > 0 && predicateComponent && predicateComponent.IsTrue());
    }

    private void SetOpen(bool bOpen)
    {
        if (this.bOpen == bOpen)
        {
            return;
        }

        this.bOpen = bOpen;
        if (animator)
        {
            // Each change fires tMoving once and sets bOpen to the new state.
            animator.SetTrigger("tMoving");
            animator.SetBool("bOpen", bOpen);
        }
    }

    public void StartMoving()
    {
        SetMoving(true);
    }

    public void StopMoving()
    {
        SetMoving(false);
    }

    private void SetMoving(bool bMoving)
    {
        if (bMoving)
        {
            // A sound that is already playing is not restarted, so repeated starts keep a single
            // instance.
            if (!eventInstance.isValid())
            {
                eventInstance = RuntimeManager.CreateInstance(sound);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());
                eventInstance.start();
            }
        }
        else if (eventInstance.isValid())
        {
            // Triggering the cue lets the event play past its sustain point to its end. Release
            // frees it once it stops, and clearing the handle makes isValid false, so the next
            // start creates a new instance.
            eventInstance.triggerCue();
            eventInstance.release();
            eventInstance.clearHandle();
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // Only the server relays. On clients the RPC handler calls this method again, where
            // IsServer is false, so nothing is sent back.
            networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.Others, bMoving);
        }
    }

    private void OnColliderEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (collider.GetComponentInParent<Elevator>())
        {
            colliders.Add(collider);
        }
    }

    private void OnColliderExit(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (collider.GetComponentInParent<Elevator>())
        {
            colliders.Remove(collider);
        }
    }

    private void ClinetSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already played the change itself and ignores its own message.
        if (networkObject.IsServer()) return;

        SetMoving(reader.ReadBoolean());
    }
}
