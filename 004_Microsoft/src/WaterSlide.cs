/*
 * Carries networked objects down a slide. While any collider of such an object stays inside one of
 * the child trigger volumes, its rigidbody velocity is replaced by flow along that trigger's
 * forward axis, and player characters are forced into ragdoll. It also runs one looping FMOD
 * sliding sound per object and keeps a count of that object's colliders inside the triggers. The
 * count rises on enter and falls on exit, and objects whose count reaches zero are queued; Update
 * stops them at most once every 0.3 seconds. On the server, each sound start and stop is forwarded
 * to other peers by network ID, and a sound also stops when its object's network object is
 * destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;
using FMOD.Studio;
using FMODUnity;

[DisallowMultipleComponent]
public class WaterSlide : StaticObject
{
    /// <summary>
    /// This is the flow speed in units per second along the trigger's forward axis.
    /// </summary>
    private const float WaterSpeed = 20.0f;
    private const string SlidingSound = "event:/Objects/Objects_WaterSlide_Sliding";

    /// <summary>
    /// Entries are keyed by the networked behaviour found above each collider, so all colliders of
    /// one object share one entry and one sound.
    /// </summary>
    private Dictionary<HawkNetworkBehaviour, WaterSlideInstance> slidingInstances = new Dictionary<HawkNetworkBehaviour, WaterSlideInstance>();

    /// <summary>
    /// These are entries whose count dropped to zero since the last flush. Update checks them again
    /// before stopping, because the object may have re-entered.
    /// </summary>
    private List<WaterSlideInstance> pendStop = new List<WaterSlideInstance>();

    /// <summary>
    /// This holds Time.time at the last flush of pendStop.
    /// </summary>
    private float time;

    protected override void Awake()
    {
        base.Awake();

        // Every child ColliderTriggerStay reports to the same handlers and dictionary. A body
        // moving between overlapping child triggers therefore keeps a count above zero and keeps
        // its sound.
        ColliderTriggerStay[] triggerStays = GetComponentsInChildren<ColliderTriggerStay>();
        foreach (ColliderTriggerStay triggerStay in triggerStays)
        {
            triggerStay.onTriggerEnter += OnColliderTriggerEnter;
            triggerStay.onTriggerExit += OnColliderTriggerExit;
            triggerStay.onTriggerStay += OnColliderTriggerStay;
        }
    }

    private byte RPC_CLIENT_PLAY_SLIDING_SOUND;
    private byte RPC_CLIENT_STOP_SLIDING_SOUND;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SLIDING_SOUND = networkObject.RegisterRPC(ClientPlaySlidingSound);
        RPC_CLIENT_STOP_SLIDING_SOUND = networkObject.RegisterRPC(ClientStopSlidingSound);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Each sound still playing is stopped at once, without fade-out, and released, and its
        // destroy callback is unhooked.
        foreach(var item in slidingInstances)
        {
            if (item.Key && item.Key.networkObject != null)
            {
                item.Key.networkObject.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
            }
            item.Value.soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            item.Value.soundInstance.release();
        }
    }

    void Update()
    {
        // The flush waits until 0.3 s have passed since the last one. For example, an object that
        // leaves and comes back before the next flush has a count of 1 again at the check and
        // keeps its sound.
        if (Time.time - time >= 0.3f)
        {
            time = Time.time;

            // This keeps you from flickering on and off
            for (int i = pendStop.Count - 1; i >= 0; --i)
            {
                // Only entries still at zero are stopped. The list is cleared in any case, so an
                // entry that came back must exit again to be queued.
                if (pendStop[i].colliderCount <= 0)
                {
                    StopSlidingSound(pendStop[i].networkBehaviour);
                }
            }
            pendStop.Clear();
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour && networkBehaviour.networkObject != null)
        {
            // A known object just counts one more collider. An unknown one goes to
            // PlaySlidingSound, which creates its entry with a count of 1.
            if (slidingInstances.TryGetValue(networkBehaviour, out WaterSlideInstance entry))
            {
                entry.colliderCount += 1;
                slidingInstances[networkBehaviour] = entry;
            }
            else
            {
                PlaySlidingSound(networkBehaviour);
            }
        }
    }

    private void OnColliderTriggerExit(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();

        if (networkBehaviour && networkBehaviour.networkObject != null)
        {
            if (slidingInstances.TryGetValue(networkBehaviour, out WaterSlideInstance entry))
            {
                entry.colliderCount -= 1;
                // The entry stays in the dictionary until Update stops it, so entering again
                // within the window raises the count back above zero.
                if (entry.colliderCount <= 0)
                {
                    pendStop.Add(entry);
                }
            }
        }
    }

    private void OnColliderTriggerStay(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();

        // This runs on every peer for every stay callback and has no server check.
        if (networkBehaviour)
        {
            Rigidbody rigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
            if (rigidbody)
            {
                // The velocity is replaced, not added to. For example, forward (0,0,1) with
                // gravity (0,-9.81,0) gives (0,-9.81,20), with gravity applied as a fixed velocity
                // term.
                rigidbody.velocity = (triggerStay.transform.forward * WaterSpeed) + Physics.gravity;

                PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();
                if(playerCharacter)
                {
                    RagdollController ragdollController = playerCharacter.GetRagdollController();
                    if(ragdollController)
                    {
                        // The player is forced into ragdoll on every stay callback while inside.
                        ragdollController.Ragdoll();
                    }
                }
            }
        }
    }

    private void PlaySlidingSound(HawkNetworkBehaviour networkBehaviour)
    {
        // An entry and sound are created only the first time. If no Rigidbody is found, nothing is
        // tracked, and the next enter tries again.
        if (!slidingInstances.ContainsKey(networkBehaviour))
        {
            Rigidbody rigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
            if (rigidbody)
            {
                // This callback stops the sound if the sliding object's network object is
                // destroyed mid-slide. StopSlidingSound and OnDestroy remove it again.
                networkBehaviour.networkObject.onDestroy.AddCallback(OnNetworkBehaviourDestroyed);

                EventInstance soundInstance = RuntimeManager.CreateInstance(SlidingSound);
                // Attaching the sound to the rigidbody's transform makes it follow the sliding
                // body.
                RuntimeManager.AttachInstanceToGameObject(soundInstance, rigidbody.transform, rigidbody);
                soundInstance.start();

                WaterSlideInstance entry = new WaterSlideInstance();
                entry.colliderCount = 1;
                entry.soundInstance = soundInstance;
                entry.networkBehaviour = networkBehaviour;

                slidingInstances.Add(networkBehaviour, entry);

                PlayerCharacterSound playerCharacterSound = networkBehaviour.GetComponent<PlayerCharacterSound>();
                if (playerCharacterSound)
                {
                    // The player's impact sounds are muted while sliding. StopSlidingSound turns
                    // them back on.
                    playerCharacterSound.SetAllowImpactSound(false);
                }
            }
        }

        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                // Clients handle this in ClientPlaySlidingSound, which calls back into this
                // method. IsServer is false there, so the message is not sent again.
                networkObject.SendRPC(RPC_CLIENT_PLAY_SLIDING_SOUND, HawkNetworking.RPCRecievers.Others, new object[] { networkBehaviour.networkObject.GetNetworkID() });
            }
        }
    }

    private void StopSlidingSound(HawkNetworkBehaviour networkBehaviour)
    {

        if (slidingInstances.TryGetValue(networkBehaviour, out WaterSlideInstance entry))
        {
            // Unlike OnDestroy, this stop lets the sound fade out before the release.
            entry.soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            entry.soundInstance.release();
            slidingInstances.Remove(networkBehaviour);
            if (networkBehaviour.networkObject != null)
            {
                networkBehaviour.networkObject.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
            }
        }

        PlayerCharacterSound playerCharacterSound = networkBehaviour.GetComponent<PlayerCharacterSound>();
        if (playerCharacterSound)
        {
            // Impact sounds are re-enabled even when no entry existed for this object.
            playerCharacterSound.SetAllowImpactSound(true);
        }

        if (networkObject != null)
        {
            if(networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_STOP_SLIDING_SOUND, HawkNetworking.RPCRecievers.Others, new object[] { networkBehaviour.networkObject.GetNetworkID() });
            }
        }
    }

    private void OnNetworkBehaviourDestroyed(HawkNetworkObject networkObject)
    {
        // The destroy callback passes the network object, which is resolved back to its behaviour
        // to find the entry.
        HawkNetworkBehaviour networkBehaviour = networkObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            StopSlidingSound(networkBehaviour);
        }
    }

    private void ClientPlaySlidingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already started the sound when it sent this message, so it ignores the RPC.
        if(networkObject.IsServer())
        {
            return;
        }

        // This reads the network ID that the server wrote with SendRPC.
        uint netID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
        if(networkBehaviour)
        {
            PlaySlidingSound(networkBehaviour);
        }
    }

    private void ClientStopSlidingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        uint netID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
        if (networkBehaviour)
        {
            StopSlidingSound(networkBehaviour);
        }
    }
}

/// <summary>
/// This is the tracking record for one sliding object. It is a class, so changes made through a
/// looked-up entry change the stored value.
/// </summary>
internal class WaterSlideInstance
{
    /// <summary>
    /// This counts the object's colliders currently inside any child trigger.
    /// </summary>
    public int colliderCount = 0;
    public EventInstance soundInstance;
    public HawkNetworkBehaviour networkBehaviour;
}
