/*
 * Marks a grabbable key orb whose GUID decides which PuzzleKeyHole accepts it, and plays a looping
 * sound attached to it while enabled. When its WorldDynamicObject is replaced, the GUID is copied
 * onto the replacement so the new object still matches the same key hole.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(GrabStat))]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleKeyOrb : HawkNetworkSubBehaviour
{
    [SerializeField]
    [EventRef]
    private string keyLoopSound = "event:/Objects/Objects_PuzzleBall";
    
    GUIDComponent guidComponent;
    WorldDynamicObject worldDynamicObject;
    EventInstance eventInstance;
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        worldDynamicObject.onReplacement += OnReplacement;

        Rigidbody rigidbody = GetComponent<Rigidbody>();
        // Wakes the body at network start so physics moves it immediately instead of waiting for a
        // collision.
        rigidbody.WakeUp();
    }

    void OnEnable()
    {
        // The handle check stops a second instance being created while one is still live.
        if(!string.IsNullOrEmpty(keyLoopSound) && !eventInstance.isValid())
        {
            eventInstance = RuntimeManager.CreateInstance(keyLoopSound);

            if(eventInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
                eventInstance.start();
            }
        }
    }

    void OnDisable()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
            // Clearing the handle makes isValid false, so the next OnEnable creates a fresh
            // instance.
            eventInstance.clearHandle();
        }
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();

        if(networkBehaviour)
        {
            GUIDComponent replacementGUIDComponent = networkBehaviour.GetComponent<GUIDComponent>();

            if(replacementGUIDComponent && GetGUIDComponent())
            {
                // Keeps the keyGUID comparison in PuzzleKeyHole working for the replaced object.
                replacementGUIDComponent.SetGUID(GetGUIDComponent().GetGUID());
            }
        }
    }

    public GUIDComponent GetGUIDComponent()
    {
        // Cached lazily; GetComponent runs only while the cached reference is null.
        if(!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        return guidComponent;
    }
}
