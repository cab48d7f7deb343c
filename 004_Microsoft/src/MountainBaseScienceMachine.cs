/*
 * Runs a conveyor machine on the server. A toggle request spawns a large container at the first
 * stage point, and a coroutine then moves every container one point along the belt per round.
 * After each move it hands each container to its stage object and waits until every stage reports
 * done before the next move. When the oldest container passes its last stage it is destroyed, and
 * after a shrinking effect a small container with its science package and colour is spawned onto a
 * second belt that runs on a timer. Sounds and the particle reach all peers through the RPCs
 * registered in RegisterRPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;
using FMODUnity;


[DisallowMultipleComponent]
public class MountainBaseScienceMachine : HawkNetworkBehaviour, IWobblySetBool
{
    /// <summary>
    /// RPC ids returned by RegisterRPC; SendRPC uses them to pick which Client handler runs on the
    /// receivers.
    /// </summary>
    private byte RPC_CLIENT_PLAY_SHRINKING_PARTICLE;
    private byte RPC_CLIENT_PLAY_START_SOUND;
    private byte RPC_CLIENT_PLAY_END_SOUND;



    [SerializeField] private ConveyorBeltPlatform mainBelt;
    [SerializeField] private ConveyorBeltPlatform endBelt;

    [SerializeField] private GameObject largeContainerPrefab;

    [SerializeField] private Transform[] stagePointTransforms;
    [SerializeField] private MountainBaseScienceMachineBit[] stages;

    [SerializeField] private AutomaticSingleDoor startDoor;
    [SerializeField] private AutomaticSingleDoor endDoor;

    [SerializeField] private MountainBaseScienceSmallContainer smallContainerPrefab;

    [SerializeField] private Transform smallContainerSpawnTransform;
    [SerializeField] private AutomaticSingleDoor smallDoor;

    [SerializeField] private BaseParticle shrinkingParticle;

    [SerializeField] private MountainBaseScienceMachineButton machineButton;
    [SerializeField] private DynamicObjectLimitSpawner limitSpawner;

    [SerializeField] [EventRef()] private string machineStartSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_StartBeep";
    [SerializeField] [EventRef()] private string machineEndSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_EndBeep";
  

    /// <summary>
    /// Set by Toggle and cleared only in the spawn callback, so a request stays pending until its
    /// container exists; while it is true the stage loop keeps running even with no containers.
    /// </summary>
    private bool bPendNext = false;
    /// <summary>
    /// True between the spawn call and its callback, so the per-frame loop does not start a second
    /// spawn while the first is still in flight.
    /// </summary>
    private bool bSpawningNext = false;

    /// <summary>
    /// Non-null while StageSystem runs; Toggle uses it to start the loop only when none is running,
    /// and the loop clears it as its last step.
    /// </summary>
    private Coroutine stageSystemCoroutine;
    private Coroutine smallContainerSystemCoroutine;

    /// <summary>
    /// One cached instance reused for every fixed step of the movement loop.
    /// </summary>
    private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SHRINKING_PARTICLE = networkObject.RegisterRPC(ClientPlayShrinkingParticle);
        RPC_CLIENT_PLAY_START_SOUND = networkObject.RegisterRPC(ClientPlayStartSound);
        RPC_CLIENT_PLAY_END_SOUND = networkObject.RegisterRPC(ClientPlayEndSound);
    }

    /// <summary>
    /// The value is ignored, so every Set call acts as one press that queues the next container.
    /// </summary>
    public void Set(bool bValue)
    {
        Toggle();
    }


    /// <summary>
    /// Calls made while the loop runs only set the flag, and the running loop picks it up on its
    /// next pass.
    /// </summary>
    public void Toggle()
    {
        bPendNext = true;

        if (stageSystemCoroutine == null)
        {
            stageSystemCoroutine = StartCoroutine(StageSystem());
        }
    }
    IEnumerator StageSystem()
    {
        // Only the server runs the machine; clients see its effects through the RPCs.
        if (networkObject == null || !networkObject.IsServer()) {  yield break;  }

        // Without a container prefab or stage points the loop is skipped and the doors are just
        // closed.
        if (largeContainerPrefab && stagePointTransforms != null && stagePointTransforms.Length > 0)
        {
            // Containers are appended as they spawn and removed from the front, so index 0 is
            // always the oldest and furthest along, and only it is checked for completion.
            List<ContainerInstance> containers = new List<ContainerInstance>();

            // Runs while a request is waiting or any container is still inside; once both are
            // empty the machine shuts down below.
            while (bPendNext || containers.Count > 0)
            {
                // Waiting one frame per pass gives the asynchronous spawn callback and the stages
                // time to progress.
                yield return null;

                if (bPendNext)
                {
                    networkObject.SendRPC(RPC_CLIENT_PLAY_START_SOUND, RPCRecievers.All);

                    // A new container is spawned only when stage point 0 is free: none exist yet,
                    // or the newest one has already moved on (stageIndex above 0). Otherwise the
                    // request waits until after the next move.
                    if ((containers.Count > 0 && containers[containers.Count - 1].stageIndex != 0) || containers.Count == 0)
                    {
                        if (!bSpawningNext)
                        {
                            bSpawningNext = true;

                            // The callback may run later; it clears both flags, registers the
                            // container at stage index 0 with no stage yet, opens the entry door
                            // and starts the button display.
                            NetworkPrefab.SpawnNetworkPrefab(
                                largeContainerPrefab,
                                (networkBehaviour) =>
                                {
                                    bSpawningNext = false;

                                    ContainerInstance containerInstance = new ContainerInstance();
                                    containerInstance.instanceContainer = networkBehaviour as MountainBaseScienceLargeContainer;
                                    containerInstance.stage = null;

                                    bPendNext = false;


                                    containerInstance.rigidbody = containerInstance.instanceContainer.GetComponent<Rigidbody>();
                                    containerInstance.stageIndex = 0;
                                    containers.Add(containerInstance);

                                    if (startDoor)
                                    {
                                        startDoor.OpenDoor();
                                    }

                                    if (machineButton)
                                    {
                                        machineButton.StartMoving();
                                    }
                                },
                                stagePointTransforms[0].position,
                                stagePointTransforms[0].rotation
                            );
                        }
                    }
                }

                // A container with no stage (just spawned) counts as ready, while any stage still
                // working holds every container in place.
                bool allAreInPosition = true;

                for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                {
                    if (containers[containerIndex].stage && !containers[containerIndex].stage.IsDone())
                    {
                        allAreInPosition = false;
                    }
                }

                if (allAreInPosition)
                {
                    // Move time is set by the container furthest from its next point, e.g. 4 units
                    // away on a belt of speed 2 gives 2 seconds, so every container can reach its
                    // point before the belt stops.
                    float timeTillReached = 0;
                    bool final = false;
                    

                    for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                    {
                        if (containers[containerIndex].rigidbody)
                        {
                            float timeToReachNextPosition = (containers[containerIndex].rigidbody.position - stagePointTransforms[containers[containerIndex].stageIndex + 1].position).magnitude / mainBelt.GetSpeed();

                            if (timeToReachNextPosition > timeTillReached) {  timeTillReached = timeToReachNextPosition;  }

                            
                        }

                        // With N stage points, a container heading for point N-1 makes this the
                        // final move, e.g. N = 5 and stageIndex 3; the exit door then opens for
                        // it.
                        if ((containers[containerIndex].stageIndex + 1) >= (stagePointTransforms.Length - 1))
                        {
                            final = true;
                        }
                    }

                    if (final && endDoor)
                    {
                        endDoor.OpenDoor();
                    }

                    float maxTime = Time.fixedTime;

                    float time = 0;

                    mainBelt.SetIsOn(true);

                    // time is the fraction of the longest move elapsed; each fixed step moves
                    // every container toward its next point by belt speed times the step, so
                    // shorter moves just stop at their target. If timeTillReached is 0 the
                    // division gives infinity or NaN, which ends the loop after one step.
                    while (time <= 1)
                    {
                        yield return fixedUpdate;

                        time = (Time.fixedTime - maxTime) / timeTillReached;

                        for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                        {
                            containers[containerIndex].rigidbody.MovePosition(Vector3.MoveTowards(containers[containerIndex].rigidbody.position, stagePointTransforms[containers[containerIndex].stageIndex + 1].position, Time.fixedDeltaTime * mainBelt.GetSpeed()));
                        }
                    }

                    if (endDoor)
                    {
                        endDoor.CloseDoor();
                    }

                    if (startDoor)
                    {
                        startDoor.CloseDoor();
                    }

                    if (containers.Count > 0)
                    {
                        // The oldest container leaves once its stageIndex has reached
                        // stages.Length, when it has just moved to point stages.Length + 1; the
                        // point array therefore needs at least stages.Length + 2 entries for the
                        // stageIndex + 1 lookups above to stay in range.
                        if (containers[0].stageIndex >= stages.Length || (containers[0].stageIndex + 1) >= stagePointTransforms.Length)
                        {
                            
                            ContainerInstance TempState = containers[0];

                            // The network object is destroyed after a 1 second delay, while the
                            // package and colour are read now and passed on.
                            TempState.instanceContainer.networkObject.Destroy(1.0f);

                            StartCoroutine(SpawnFinishedScience_Enumerator(TempState.instanceContainer.GetSciencePackage(), TempState.instanceContainer.GetColor()));

                            containers.RemoveAt(0);



                        }
                    }

                    // After the move a container with stageIndex i sits at point i + 1 and is
                    // handed to stages[i], whose IsDone then gates the next move.
                    for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                    {
                        if (containers[containerIndex].stageIndex < stages.Length)
                        {
                            MountainBaseScienceMachineBit newStage = stages[containers[containerIndex].stageIndex];

                            if (newStage)
                            {
                                containers[containerIndex].stage = newStage;

                                newStage.Arrive(containers[containerIndex].instanceContainer);
                            }
                        }
                        else
                        {
                            Debug.LogError("Not enough stages! - Stage Index: " + containers[containerIndex].stageIndex.ToString());
                        }
                    }


                    // Indices advance only after Arrive, so stage i pairs with point i + 1; e.g. a
                    // fresh container moves from point 0 to 1, enters stages[0] and then holds
                    // index 1.
                    for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                    {
                        containers[containerIndex].stageIndex++;
                    }

                    // The belt stays off while the stages work and is switched on again only for
                    // the next move.
                    mainBelt.SetIsOn(false);
                }
            }
        }

        // Reached when no request is pending and no container remains; clearing the coroutine
        // reference lets the next Toggle start a new loop.
        if (endDoor)
        {
            endDoor.CloseDoor();
        }

        if (startDoor)
        {
            startDoor.CloseDoor();
        }

        stageSystemCoroutine = null;
    }

    /// <summary>
    /// Plays the particle on all peers and waits for its longest duration so the small container
    /// appears after the effect; with no particle assigned it spawns at once.
    /// </summary>
    IEnumerator SpawnFinishedScience_Enumerator(SciencePackage sciencePackage, Color scienceColor)
    {
        networkObject.SendRPC(RPC_CLIENT_PLAY_SHRINKING_PARTICLE, RPCRecievers.All);

        if (shrinkingParticle)
        {
            yield return new WaitForSeconds(shrinkingParticle.GetLongestDuration());
        }


        SpawnFinishedScience(sciencePackage, scienceColor);
    }

    void SpawnFinishedScience(SciencePackage sciencePackage, Color scienceColor)
    {
        if (!smallContainerPrefab || !smallContainerSpawnTransform)
        {
            return;
        }

        // Spawning is server only and goes through the limit spawner; without the prefab, the
        // spawn point or the spawner no small container is made.
        if (networkObject == null || !networkObject.IsServer() || !limitSpawner) {  return;  }
        
        limitSpawner.ServerSpawn(
            smallContainerPrefab.gameObject,
            (networkBehaviour) =>
            {
                // The spawned object receives the package and colour taken from the large
                // container.
                if (networkBehaviour)
                {
                    MountainBaseScienceSmallContainer smallContainer = networkBehaviour.GetComponent<MountainBaseScienceSmallContainer>();

                    if (smallContainer)
                    {
                        smallContainer.SetSciencePackage(sciencePackage);
                        smallContainer.SetScienceColor(scienceColor);
                    }
                }

                // A running conveyor timer is stopped, so each new small container restarts the
                // door and belt cycle from the beginning.
                if (smallContainerSystemCoroutine != null)
                {
                    StopCoroutine(smallContainerSystemCoroutine);
                }

                networkObject.SendRPC(RPC_CLIENT_PLAY_END_SOUND, RPCRecievers.All);

                smallContainerSystemCoroutine = StartCoroutine(CoroutineTurnOffSmallConveyor());
            },
            smallContainerSpawnTransform.position,
            smallContainerSpawnTransform.rotation
        );
    }

    /// <summary>
    /// Opens the small door and runs the end belt; the door closes after 3 seconds and the belt
    /// stops 10 seconds later, 13 seconds after the start.
    /// </summary>
    IEnumerator CoroutineTurnOffSmallConveyor()
    {
        if (smallDoor)
        {
            smallDoor.OpenDoor();
        }

        if (endBelt)
        {
            endBelt.SetIsOn(true);
        }

        yield return new WaitForSeconds(3);

        if (smallDoor)
        {
            smallDoor.CloseDoor();
        }

        yield return new WaitForSeconds(10);

        if (endBelt)
        {
            endBelt.SetIsOn(false);
        }
    }

    /// <summary>
    /// Each of these four switches one belt and does nothing when that belt is unassigned.
    /// </summary>
    void Animation_Start_MainBelt()
    {
        if (mainBelt)
        {
            mainBelt.SetIsOn(true);
        }
    }

    void Animation_Stop_MainBelt()
    {
        if (mainBelt)
        {
            mainBelt.SetIsOn(false);
        }
    }

    void Animation_Start_EndBelt()
    {
        if (endBelt)
        {
            endBelt.SetIsOn(true);
        }
    }

    void Animation_Stop_EndBelt()
    {
        if (endBelt)
        {
            endBelt.SetIsOn(false);
        }
    }

    /// <summary>
    /// These handlers run on every peer; each skips its effect when the object it needs is
    /// unassigned, and the sounds play at the matching door's position.
    /// </summary>
    void ClientPlayShrinkingParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (shrinkingParticle)
        {
            shrinkingParticle.Play();
        }
    }

    void ClientPlayEndSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (smallDoor)
        {
            RuntimeManager.PlayOneShot(machineEndSound, smallDoor.transform.position);
        }
    }

    void ClientPlayStartSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (startDoor)
        {
            RuntimeManager.PlayOneShot(machineStartSound, startDoor.transform.position);
        }
    }
}
