/*
 * Turns a networked dynamic object, listed in the configured data, entering a trigger into mission
 * progress. The local trigger handler filters and debounces entries, then sends the object's
 * network ID to the server. The server-side check applies the variable for each matching data,
 * either now or after any cutscene for nearby players ends, plays an optional sound, and sends a
 * confirm RPC. The confirm hides or vanishes the object and destroys its network object. The last
 * entered behaviour and its entry time are kept between calls to drop repeat entries.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class MissionCommonComponentDynamicObjectTrigger : HawkNetworkSubBehaviour
{
    // RPCs
    private byte RPC_CLIENT_CHECK_OBJECT;
    private byte RPC_SERVER_CONFIRM_OBJECT;

    // Unity Inspector
    [SerializeField]
    private MissionCommonDynamicObjectData[] dynamicObjectDatas;
    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;
    [SerializeField]
    private bool bShouldDestroyObjectOnDeliver = true;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private bool bUseVanishSystem;

    [SerializeField, FMODUnity.EventRef]
    private string playOnTriggerSound;

    // Local
    private HawkNetworkBehaviour previousBehaviour;
    private float previousObjectTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK_OBJECT = networkObject.RegisterRPC(ClientCheckObject);
        RPC_SERVER_CONFIRM_OBJECT = networkObject.RegisterRPC(ServerConfirmObject);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // The scene check keeps prefab assets edited outside a scene from being flagged.
        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>() && gameObject.scene.IsValid())
        {
            Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour) + " to function properly");
            return;
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Looks at parents too, so colliders on child objects count; colliders with no networked
        // behaviour are ignored.
        var behaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (!behaviour)
            return;

        if (behaviour == previousBehaviour && Time.time - previousObjectTime < 0.5f)
            return;

        previousObjectTime = Time.time;
        previousBehaviour = behaviour;

        // This local filter checks membership only; requirements are checked again by the
        // receiver.
        bool bContainsDynamicObject = false;
        for (int i = 0; i < dynamicObjectDatas.Length; i++)
        {
            var data = dynamicObjectDatas[i];
            if (!data.Contains(behaviour))
                continue;

            bContainsDynamicObject = true;
            break;
        }

        if (!bContainsDynamicObject)
            return;

        // Only the network ID is sent, so the receiver must look the object up again and may find
        // it gone.
        networkObject.SendRPC(RPC_CLIENT_CHECK_OBJECT, RPCRecievers.Server, behaviour.networkObject.GetNetworkID());
    }

    private void ClientCheckObject(HawkNetReader reader, HawkRPCInfo info)
    {
        // An object already deactivated, for example by an earlier delivery, is dropped here so it
        // is not counted twice.
        var behaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        if (!behaviour || !behaviour.gameObject.activeInHierarchy)
            return;

        // With no player controllers in the cutscene radius, nothing is applied and the object
        // stays.
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
        if (controllers.Count == 0)
            return;

        bool bSentObject = false;
        for (int i = 0; i < dynamicObjectDatas.Length; i++)
        {
            var data = dynamicObjectDatas[i];

            // Every matching data with met requirements is handled, so one object can advance
            // several entries.
            if (!data.HasRequirementsBeenMet() || !data.Contains(behaviour))
                continue;

            // A deferred apply still pending for this data aborts the whole check: no sound, no
            // removal and no confirm for this object.
            if (data.pendingObjectCoroutine != null)
                return;

            // If any nearby player is free of a cutscene, the variable is set at once; otherwise
            // it waits until one is.
            if (IsAControllerNotInCutscene(controllers))
            {
                data.ApplySetVariable();
            }
            else
            {
                // The local coroutine captures variables, and a for-loop counter is shared across
                // iterations. Without this copy the coroutine would read i after the loop has
                // finished.
                int index = i;

                IEnumerator Coroutine()
                {
                    // Polls once per frame against the list captured when the check ran.
                    while (!IsAControllerNotInCutscene(controllers))
                        yield return null;

                    dynamicObjectDatas[index].ApplySetVariable();
                    dynamicObjectDatas[index].pendingObjectCoroutine = null;
                }

                dynamicObjectDatas[ index ].pendingObjectCoroutine = StartCoroutine(Coroutine());
            }
            
            if (!string.IsNullOrEmpty(playOnTriggerSound))
                FMODUnity.RuntimeManager.PlayOneShot(playOnTriggerSound, behaviour.transform.position);

            bSentObject = true;
        }

        if (!bSentObject)
            return;

        // With the vanish system, hiding is left to the confirm handler, which vanishes the object
        // instead of deactivating it.
        if (bShouldDestroyObjectOnDeliver && !bUseVanishSystem)
            behaviour.gameObject.SetActive(false);

        networkObject.SendRPC(RPC_SERVER_CONFIRM_OBJECT, RPCRecievers.Server, behaviour.networkObject.GetNetworkID());
    }

    private void ServerConfirmObject(HawkNetReader reader, HawkRPCInfo info)
    {
        var behaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // When destroy-on-deliver is off, the object stays in the world.
        if (!behaviour || !bShouldDestroyObjectOnDeliver)
            return;

        if (bUseVanishSystem)
            VanishComponent.Vanish(behaviour.gameObject);
        else
            behaviour.gameObject.SetActive(false);

        behaviour.networkObject.Destroy(1);
    }

    /// <summary>
    /// True when any live controller is not in a cutscene, and also when the list is empty or every
    /// entry has been destroyed, so a deferred apply does not wait on players who are gone.
    /// Example: one controller in a cutscene and one not gives true; both in cutscenes gives false.
    /// </summary>
    private bool IsAControllerNotInCutscene(List<PlayerController> controllers)
    {
        bool bOneExists = false;
        foreach (var playerController in controllers)
        {
            if (!playerController)
                continue;

            bOneExists = true;
            if (!UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
            {
                return true;
            }
        }

        if (!bOneExists)
            return true;

        return false;
    }
}
