/*
 * Turns one floor tile into a piano key. While any collider stands in its trigger, it plays an
 * FMOD note and shows a lit material, and it returns to its default material when the last
 * collider leaves. It has no network object of its own, so in Awake it subscribes to the parent
 * FloorPiano's network start and RPC registration callbacks. The server broadcasts each start and
 * stop as a boolean RPC, and other peers replay it through the same Play and Stop methods.
 */
using System.Collections.Generic;
using HawkNetworking;
using Steamworks.Data;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using STOP_MODE = FMOD.Studio.STOP_MODE;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer))]
public class FloorPianoNote : MonoBehaviour
{
    [SerializeField]
    private Material litMaterial;
    [SerializeField]
    [EventRef]
    private string noteSound;
    private FloorPiano floorPiano;
    private HawkNetworkObject networkObject;
    private Material defaultMaterial;
    private MeshRenderer meshRenderer;
    private EventInstance eventInstance;
    /// <summary>
    /// Colliders currently inside the trigger; the note sounds while this list is non-empty.
    /// </summary>
    private List<Collider> overlapping = new List<Collider>();
    private byte RPC_CLIENT_NOTE_STATE;

    private void Awake()
    {
        // Needs a FloorPiano on this object or a parent, because the next line dereferences it.
        floorPiano = GetComponentInParent<FloorPiano>();
        floorPiano.networkStart.AddCallback(NetworkStart);
        floorPiano.registerRPCs.AddCallback(RegisterRPCs);
        meshRenderer = GetComponent<MeshRenderer>();
        defaultMaterial = meshRenderer.sharedMaterial;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_NOTE_STATE = networkObject.RegisterRPC(ClientNoteState);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        // Destruction cuts the sound off immediately, unlike Stop, which allows a fade-out.
        if (eventInstance.isValid())
        {
            eventInstance.stop(STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void Play()
    {
        // A valid instance means the note is already sounding, so a repeated call neither restarts
        // it nor resends the RPC.
        if (eventInstance.isValid())
        {
            return;
        }
        eventInstance = RuntimeManager.CreateInstance(noteSound);
        if (eventInstance.isValid())
        {
            eventInstance.set3DAttributes(transform.position.To3DAttributes());
            eventInstance.start();
        }
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_NOTE_STATE, true, (RPCRecievers)7, true);
        }
        if (litMaterial && meshRenderer)
        {
            meshRenderer.sharedMaterial = litMaterial;
        }
    }

    private void Stop()
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        eventInstance.release();
        // Clearing the handle makes isValid false, so the next Play creates a fresh instance.
        eventInstance.clearHandle();
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_NOTE_STATE, true, (RPCRecievers)7, false);
        }
        if (defaultMaterial && meshRenderer)
        {
            meshRenderer.sharedMaterial = defaultMaterial;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        overlapping.Add(other);
        // Only the first overlap starts the note. For example, two feet entering give counts 1
        // then 2, and only the first calls Play.
        if (overlapping.Count == 1)
        {
            Play();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        overlapping.Remove(other);
        if (overlapping.Count == 0)
        {
            Stop();
        }
    }

    private void ClientNoteState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already acted in its own Play or Stop, so only other peers apply the received
        // state.
        if (networkObject.IsServer())
        {
            return;
        }
        bool bState = reader.ReadBoolean();
        if (bState)
        {
            Play();
        }
        else
        {
            Stop();
        }
    }
}
