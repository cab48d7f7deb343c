/*
 * Counts real jellies dropped into a deposit trigger toward the basement mission's conveyor goal,
 * and shows each one locally as a fake jelly riding the belt. When a jelly prefab instance enters
 * the trigger, the owner of each nearby player controller is asked by RPC to check it. That peer
 * accepts the jelly only if the delivered-jellies dialog has played and the conveyor goal isn't
 * yet met. It then counts the jelly as pending, hides it and tells all peers to hide and destroy
 * it. A coroutine moves one fake jelly per pending count from a start transform to an end
 * transform at the belt's speed, and raises the mission's delivered count each time. A delivery
 * object is shown only between the delivered-jellies dialog and the goal being met.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionJellyConveyorDeposit : HawkNetworkSubBehaviour
{
    /// <summary>
    /// The ids returned by RegisterRPC are used with SendRPC; they are valid only after
    /// RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_CHECK_JELLY;
    private byte RPC_SERVER_CONFIRM_JELLY;

    [SerializeField]
    private ConveyorBeltPlatform conveyorBelt = null;

    [SerializeField]
    private HawkNetworkBehaviour jellyPrefab = null;

    [SerializeField]
    private GameObject fakeJellyPrefab = null;

    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGuidStr = null;

    [SerializeField]
    private ColliderTriggerEvent jellyDepositTrigger = null;

    [SerializeField]
    private PlayerControllersRadius controllersRadius = null;

    [SerializeField]
    private Transform fakeJellyTransformStart = null;

    [SerializeField]
    private Transform fakeJellyTransformEnd = null;

    [SerializeField]
    private GameObject deliveryRendererGameObject = null;

    [SerializeField]
    [FMODUnity.EventRef]
    private string completeSound = "event:/Music/Stings/JellyManBasement_TaskComplete_Sting_1";

    [SerializeField]
    private BaseParticle jellyVanishParticlePrefab = null;


    /// <summary>
    /// Jellies accepted on this peer and not yet moved down the belt. ClientCheckJelly passes this
    /// count to HasDeliveredJellysConveyor when deciding whether to accept another.
    /// </summary>
    private int pendingLocalJellys = 0;

    private Guid jellyBasementMissionGuid = Guid.Empty;
    private WorldMissionWobblyIslandJellyManBasement mission = null;

    private Coroutine updateLocalJellysCoroutine = null;

    /// <summary>
    /// The last jelly behaviour checked, and when, so repeat trigger entries from the same jelly
    /// within half a second are ignored.
    /// </summary>
    private HawkNetworkBehaviour previousBehaviour = null;
    private float previousCheckTime = 0.0f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_JELLY = networkObject.RegisterRPC(ClientCheckJelly);
        RPC_SERVER_CONFIRM_JELLY = networkObject.RegisterRPC(ServerConfirmJelly);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(Guid.TryParse(jellyBasementMissionGuidStr, out jellyBasementMissionGuid))
        {
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGuid);
            if(activeMission)
            {
                OnMissionStarted(activeMission);
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGuid, OnMissionStarted);
        }

        jellyDepositTrigger.onTriggerEnter.AddListener(OnJellyDepositTriggerEnter);
    }

    private void OnDestroy()
    {
        if(UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGuid, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        // Both handlers refresh the same delivery object, so either condition brings it in line
        // with the mission's current state.
        if(mission.HasPlayedJellysDeliveredDialog())
        {
            OnJelliesDeliveredDialogPlayed();
        }

        // Might as well check if we've finished the jelly conveyor
        if(mission.HasDeliveredJellysConveyor(0))
        {
            OnDeliveredJelliesConveyor();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if(mission)
        {
            mission.onJelliesDeliveredDialogPlayed += OnJelliesDeliveredDialogPlayed;
            mission.onDeliveredJelliesConveyor += OnDeliveredJelliesConveyor;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if(mission)
        {
            mission.onJelliesDeliveredDialogPlayed -= OnJelliesDeliveredDialogPlayed;
            mission.onDeliveredJelliesConveyor -= OnDeliveredJelliesConveyor;
        }
    }

    private void OnDeliveredJelliesConveyor()
    {
        CheckDeliveryRenderer();
    }

    private void OnJelliesDeliveredDialogPlayed()
    {
        CheckDeliveryRenderer();
    }

    private void CheckDeliveryRenderer()
    {
        if(deliveryRendererGameObject)
        {
            // Shown only after the delivered-jellies dialog has played and before the conveyor
            // goal is met. For example, dialog played with the goal not met shows it, and the goal
            // met hides it.
            deliveryRendererGameObject.gameObject.SetActive(!mission.HasDeliveredJellysConveyor(0) && mission.HasPlayedJellysDeliveredDialog());
        }
    }

    private void OnJellyDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Only care about jelly/fake jelly prefabs
        HawkNetworkBehaviour behaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // This component's own networkObject is needed to send RPCs, so entries before it exists
        // are dropped.
        if(!behaviour || behaviour.networkObject == null || networkObject == null)
        {
            return;
        }

        // Prevents spamming
        if(previousBehaviour == behaviour && Time.time - previousCheckTime < 0.5f)
        {
            return;
        }

        // Ignore fake jellys
        if(!jellyPrefab || jellyPrefab.GetAssetId() != behaviour.GetAssetId())
        {
            return;
        }

        // Save for spamming
        previousBehaviour = behaviour;
        // The spam filter is updated only for real jellies, so fake jellies do not reset it.
        previousCheckTime = Time.time;

        // Don't go any further if we don't have any player controllers
        if(!controllersRadius)
        {
            return;
        }

        // Receiving player controllers
        var controllers = controllersRadius.GetPlayerControllers(false);
        // One RPC goes to each controller's owning peer. The first accepted check hides the jelly,
        // so repeats for the same jelly fail the activeInHierarchy test.
        for (int i = 0; i < controllers.Count; ++i)
        {
            PlayerController controller = controllers[i];
            if(!controller)
            {
                continue;
            }

            // Check if we've collided with a jelly
            networkObject.SendRPC(RPC_CLIENT_CHECK_JELLY, controller.networkObject.GetOwner(), behaviour.networkObject.GetNetworkID());
        }
    }

    private IEnumerator UpdateLocalJellys()
    {
        if(!fakeJellyPrefab || !fakeJellyTransformStart || !fakeJellyTransformEnd)
        {
            yield break;
        }

        if(conveyorBelt)
        {
            conveyorBelt.SetIsOn_Internal(true);
        }

        // One fake jelly is reused for every pending delivery and reset to the start transform on
        // each pass. It is parented under the start transform, so the zeroed local pose puts it
        // there.
        GameObject fakeJellyGameObject = Instantiate(fakeJellyPrefab, fakeJellyTransformStart, true);
        while(pendingLocalJellys > 0)
        {
            fakeJellyGameObject.transform.localPosition = Vector3.zero;
            fakeJellyGameObject.transform.localRotation = Quaternion.identity;

            if(fakeJellyGameObject)
            {
                bool bReachedEnd = false;

                Vector3 jellyEndPos = fakeJellyTransformEnd.position;

                if(jellyVanishParticlePrefab)
                {
                    UnitySingleton<ParticleManager>.Instance.PopPlayPush(jellyVanishParticlePrefab, fakeJellyTransformStart.position, fakeJellyTransformStart.rotation, 1.0f);
                }

                // Each frame it moves at most deltaTime times the belt's current speed toward the
                // end, and it counts as arrived within 0.05 units. For example, at speed 2 and 60
                // fps it moves about 0.033 units per frame.
                while (!bReachedEnd)
                {
                    yield return null;
                    Vector3 currentPos = fakeJellyGameObject.transform.position;
                    currentPos = Vector3.MoveTowards(currentPos, jellyEndPos, Time.deltaTime * conveyorBelt.GetCurrentSpeed());
                    fakeJellyGameObject.transform.position = currentPos;

                    bReachedEnd = Vector3.Distance(currentPos, jellyEndPos) <= 0.05f;
                }
            }

            // Remove one
            pendingLocalJellys--;

            // The delivered count rises only when the fake jelly reaches the end. The sting plays
            // whenever HasDeliveredJellysConveyor(0) then reports true.
            if (mission)
            {
                mission.IncrementJellyConveyorDeliveredCount();

                // Playing sounds
                if (mission.HasDeliveredJellysConveyor(0) && !string.IsNullOrEmpty(completeSound))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(completeSound);
                }
            }
        }

        if(fakeJellyGameObject)
        {
            Destroy (fakeJellyGameObject);
        }

        if(conveyorBelt)
        {
            conveyorBelt.SetIsOn_Internal(false);
        }

        // Cleared so the next accepted jelly starts a new run. Jellies accepted while this run is
        // going are picked up by the while condition instead.
        updateLocalJellysCoroutine = null;
    }

    private void ClientCheckJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        // The reader gives the network ID that the sender wrote.
        HawkNetworkBehaviour checkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // The jelly must still be active, so a second request for the same jelly from another
        // controller is refused once the first has hidden it.
        if(checkBehaviour && checkBehaviour.gameObject.activeInHierarchy && mission && mission.HasPlayedJellysDeliveredDialog() && !mission.HasDeliveredJellysConveyor(pendingLocalJellys))
        {
            pendingLocalJellys++;

            if(updateLocalJellysCoroutine == null)
            {
                updateLocalJellysCoroutine = StartCoroutine(UpdateLocalJellys());
            }

            // Sent to all receivers so each one hides the jelly and schedules its network
            // destruction.
            networkObject.SendRPC(RPC_SERVER_CONFIRM_JELLY, RPCRecievers.All, checkBehaviour.networkObject.GetNetworkID());

            if(jellyVanishParticlePrefab)
            {
                UnitySingleton<ParticleManager>.Instance.PopPlayPush(jellyVanishParticlePrefab, checkBehaviour.transform.position, checkBehaviour.transform.rotation, 1.0f);
            }
            // Hidden locally at once instead of waiting for the confirm RPC to arrive.
            checkBehaviour.gameObject.SetActive(false);
        }
    }

    private void ServerConfirmJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkNetworkBehaviour checkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        if (checkBehaviour)
        {
            // Network destruction is delayed by 0.3 seconds, while the object is hidden straight
            // away.
            checkBehaviour.networkObject.Destroy(0.3f);
            checkBehaviour.gameObject.SetActive(false);
        }
    }
}
