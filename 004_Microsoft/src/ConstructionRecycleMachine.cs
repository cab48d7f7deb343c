/*
 * Runs a recycling cycle for a seated machine. Objects that enter a deposit trigger are queued,
 * and the server takes them one at a time. Items without a ConstructionRecycleDynamicObject are
 * rejected, and accepted ones start a pass through the machineTypes stages. Each stage is reached
 * by animating the seat to that stage's location. When the seat finishes moving,
 * AnimationEvent_FinishedSeatMovement either turns the stage on, ejects the driver or takes the
 * next queued object. After the last stage, output prefabs are spawned, and the cycle then either
 * restarts for waiting items or moves the seat away, while peers get sounds, particles and camera
 * changes through RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class ConstructionRecycleMachine : HawkNetworkBehaviour
{
    /// <summary>
    /// Number of items spawned per cycle; prefabs and spawn points are picked by the item index
    /// modulo their array lengths.
    /// </summary>
    public const int OutputCount = 2;

    [SerializeField]
    private ActionEnterExitInteract seatActionInteract;
    [SerializeField]
    private CameraFocusTransition spitoutCamera;
    [SerializeField]
    private ConstructionRecycleMachineType[] machineTypes;
    [SerializeField]
    private Animator seatAnimator;
    [SerializeField]
    private Animator seatCameraAnimator;
    [SerializeField]
    private ColliderTriggerEvent depositTrigger;
    [SerializeField]
    private ConveyorBeltPlatform depositConveyorBelt;
    [SerializeField]
    private BaseParticle wrongItemParticleInstance;
    [SerializeField, EventRef]
    private string depositWrongSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_WrongObjectIn";
    [SerializeField, EventRef]
    private string depositCorrectSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_RubbleIn";
    [SerializeField, EventRef]
    private string spitOutItemsSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_MaterialsOut";
    [SerializeField]
    private SoundRoomData soundRoom;
    [SerializeField]
    private DynamicObject[] outputPrefabs;
    [SerializeField]
    private Transform[] outputSpawns;

    /// <summary>
    /// Raised by SpitOutResources with this machine and every spawned DynamicObject, but only after
    /// all spawn callbacks have reported back.
    /// </summary>
    public Action<ConstructionRecycleMachine, DynamicObject[]> onResourceSpawned;

    /// <summary>
    /// Index into machineTypes of the active stage. A value of -1 means idle with the seat at
    /// location 0. A value at or beyond machineTypes.Length makes the next finished seat movement
    /// eject the driver.
    /// </summary>
    private int currentMachineIndex = -1;
    /// <summary>
    /// Maps each object inside the deposit trigger to how many of its colliders are currently in
    /// it, so an object with two colliders is dropped only after both have left.
    /// </summary>
    private Dictionary<DynamicObject, int> readyToBeDeposited = new Dictionary<DynamicObject, int>();
    /// <summary>
    /// Set by NextMachine and cleared by ResetMachine; while it is set, OnDepositReady consumes
    /// nothing and stops the conveyor instead.
    /// </summary>
    private bool bIsProcessing;
    /// <summary>
    /// Set while the seat animator moves to a new location; NextMachine does nothing until
    /// AnimationEvent_FinishedSeatMovement clears it.
    /// </summary>
    private bool bPendingSeatMovement;

    private byte RPC_CLIENT_SET_CAMERA_ZOOMED;
    private byte RPC_CLIENT_DEPOSITED;
    private byte RPC_CLIENT_ON_ITEMS_SPIT_OUT;
    private byte RPC_CLIENT_SET_SHOW_SPIT_OUT;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CAMERA_ZOOMED = networkObject.RegisterRPC(ClientSetCameraZoomed);
        RPC_CLIENT_DEPOSITED = networkObject.RegisterRPC(ClientDeposited);
        RPC_CLIENT_ON_ITEMS_SPIT_OUT = networkObject.RegisterRPC(ClientOnItemsSpitOut);
        RPC_CLIENT_SET_SHOW_SPIT_OUT = networkObject.RegisterRPC(ClientSetShowSpitOut);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The seat animator runs only on the server, so the seat animation events that drive the
        // cycle fire there alone.
        if (!networkObject.IsServer())
        {
            seatAnimator.enabled = false;
        }
        // Every peer adds these listeners and keeps its own queue, but only the server starts a
        // deposit from it.
        depositTrigger.onTriggerEnter.AddListener(OnDepositTriggerEnter);
        depositTrigger.onTriggerExit.AddListener(OnDepositTriggerExit);
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Unhooks the destroy callback from queued objects that still exist, so they do not call
        // back into this destroyed machine.
        foreach (KeyValuePair<DynamicObject, int> valuePair in readyToBeDeposited)
        {
            if (valuePair.Key)
            {
                valuePair.Key.onDestroy.RemoveCallback(OnDepositObjectDestroyed);
            }
        }
    }

    /// <summary>
    /// Branches on currentMachineIndex. A valid index while processing turns that stage on, with
    /// OnMachineComplete as its callback. An index past the last stage ejects the driver and
    /// resets. An index of -1 means the seat is back at the start, so the next queued object is
    /// taken. A valid index while not processing does nothing.
    /// </summary>
    public void AnimationEvent_FinishedSeatMovement()
    {
        bPendingSeatMovement = false;
        if (currentMachineIndex >= 0)
        {
            if (currentMachineIndex < machineTypes.Length)
            {
                if (bIsProcessing)
                {
                    ConstructionRecycleMachineType machine = machineTypes[currentMachineIndex];
                    if (machine)
                    {
                        machine.TurnOn(OnMachineComplete);
                    }
                    return;
                }
            }
            else
            {
                // Deferred to LateUpdate through MainThreadManager before the seat is emptied and
                // the machine reset.
                MainThreadManager.Run(delegate
                {
                    if (seatActionInteract)
                    {
                        var playerSeat = seatActionInteract.GetDriversSeat();
                        if (playerSeat)
                        {
                            var occupier = playerSeat.GetOccupier();
                            if (occupier)
                            {
                                // Exits the occupier first; the coroutine then waits one fixed
                                // update, so ragdolling and placement come after that exit
                                // request.
                                seatActionInteract.RequestExit(occupier);
                                if (gameObject.activeInHierarchy)
                                {
                                    StartCoroutine(IE());

                                    IEnumerator IE()
                                    {
                                        yield return new WaitForFixedUpdate();
                                        if (occupier != null)
                                        {
                                            PlayerCharacter occupierCharacter = occupier.GetPlayerCharacter();
                                            if (occupierCharacter)
                                            {
                                                var ragdollController = occupierCharacter.GetRagdollController();
                                                if (ragdollController)
                                                {
                                                    ragdollController.Ragdoll();
                                                }
                                                var seatExitTransform = playerSeat.GetSeatExitTransform();
                                                if (seatExitTransform)
                                                {
                                                    occupierCharacter.SetPlayerPositionAndRotation(seatExitTransform.position, seatExitTransform.rotation);
                                                    var playerBody = occupierCharacter.GetPlayerBody();
                                                    if (playerBody)
                                                    {
                                                        // The launch velocity is mostly upward: with a
                                                        // forward of (0,0,1) and an up of (0,1,0), it is
                                                        // (0,5,1).
                                                        playerBody.SetRagdollVelocity(seatExitTransform.forward + seatExitTransform.up * 5f);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Runs whether or not someone was seated, returning the index to -1 and
                        // the seat to location 0.
                        ResetMachine();
                    }
                }, UpdateMode.LateUpdate, bPostponeToNextFrameIfNecessary: true);
                return;
            }
        }
        else
        {
            OnDepositReady();
        }
    }

    public void AnimationEvent_ZoomOutCamera()
    {
        // Only the server broadcasts the zoom state, and it goes to all peers, the server
        // included.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_ZOOMED, RPCRecievers.All, false);
    }

    public void AnimationEvent_ZoomInCamera()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_ZOOMED, RPCRecievers.All, true);
    }

    /// <summary>
    /// GetComponentElseParent lets a child collider count for its DynamicObject. Inactive objects,
    /// such as ones already deposited and hidden, are ignored.
    /// </summary>
    private void OnDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && dynamicObject.gameObject.activeInHierarchy)
        {
            if (readyToBeDeposited.ContainsKey(dynamicObject))
            {
                readyToBeDeposited[dynamicObject]++;
            }
            else
            {
                // The destroy callback is added once per object, on its first collider, and
                // removed when its count drops to zero.
                dynamicObject.onDestroy.AddCallback(OnDepositObjectDestroyed);
                readyToBeDeposited.Add(dynamicObject, 1);
                // Only the first queued object starts a deposit directly; later ones wait until
                // the running cycle calls OnDepositReady again.
                if (readyToBeDeposited.Count == 1 && networkObject != null && networkObject.IsServer())
                {
                    OnDepositReady();
                }
            }
        }
    }

    private void OnDepositTriggerExit(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && readyToBeDeposited.ContainsKey(dynamicObject))
        {
            if (--readyToBeDeposited[dynamicObject] <= 0)
            {
                dynamicObject.onDestroy.RemoveCallback(OnDepositObjectDestroyed);
                readyToBeDeposited.Remove(dynamicObject);
                // An empty queue restarts the deposit conveyor, which OnDepositReady may have
                // stopped.
                if (readyToBeDeposited.Count == 0)
                {
                    OnDepositNotReady();
                }
            }
        }
    }

    /// <summary>
    /// Drops a queued object that is destroyed while inside the trigger, restarting the conveyor if
    /// the queue becomes empty.
    /// </summary>
    private void OnDepositObjectDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        DynamicObject dynamicObject = networkBehaviour as DynamicObject;
        if (dynamicObject)
        {
            readyToBeDeposited.Remove(dynamicObject);
            if (readyToBeDeposited.Count == 0)
            {
                OnDepositNotReady();
            }
        }
    }

    /// <summary>
    /// Takes the first queued object in the dictionary's enumeration order, hides it and destroys
    /// its network object. An object with ConstructionRecycleDynamicObject is accepted and starts
    /// the stages through NextMachine; for any other object, the next queued one is tried.
    /// </summary>
    private void OnDepositReady()
    {
        if (!bIsProcessing && readyToBeDeposited.Count > 0)
        {
            KeyValuePair<DynamicObject, int> valuePair = ((IEnumerable<KeyValuePair<DynamicObject, int>>)readyToBeDeposited).First();
            if (valuePair.Key)
            {
                readyToBeDeposited.Remove(valuePair.Key);
                valuePair.Key.gameObject.SetActive(false);
                ConstructionRecycleDynamicObject d = valuePair.Key.GetComponent<ConstructionRecycleDynamicObject>();
                if (d)
                {
                    d.Deposited(this);
                    networkObject.SendRPC(RPC_CLIENT_DEPOSITED, RPCRecievers.All, true);
                    NextMachine();
                }
                else
                {
                    // For a rejected item, the next queued object is tried recursively before this
                    // one is destroyed, and the wrong-item RPC goes out only when the queue is
                    // empty.
                    if (readyToBeDeposited.Count > 0)
                    {
                        OnDepositReady();
                    }
                    else
                    {
                        networkObject.SendRPC(RPC_CLIENT_DEPOSITED, RPCRecievers.All, false);
                    }
                }
                valuePair.Key.networkObject.Destroy();
                return;
            }
        }
        // Reached when a cycle is already running or the first entry was null; if objects are
        // still waiting, the conveyor stops feeding more.
        if (readyToBeDeposited.Count > 0 && depositConveyorBelt)
        {
            depositConveyorBelt.SetIsOn(false);
        }
    }

    private void OnDepositNotReady()
    {
        if (depositConveyorBelt)
        {
            depositConveyorBelt.SetIsOn(true);
        }
    }

    /// <summary>
    /// Advances to the next stage, wrapping to 0 after the last; with three stages and index 2, the
    /// index becomes 0. It resets the stage being left and moves the seat to the new stage's
    /// location. It then either waits for the seat animation to report back or continues at once if
    /// the seat is already there.
    /// </summary>
    private void NextMachine()
    {
        if (machineTypes.Length == 0)
        {
            return;
        }

        // Ignored while the seat is still moving, so the index cannot pass a stage before that
        // stage has been turned on.
        if (bPendingSeatMovement)
        {
            return;
        }

        bIsProcessing = true;
        if (currentMachineIndex >= 0)
        {
            var currentMachine = machineTypes[currentMachineIndex];
            if (currentMachine)
            {
                currentMachine.ResetMachine();
            }
        }

        currentMachineIndex++;
        if (currentMachineIndex >= machineTypes.Length)
        {
            currentMachineIndex = 0;
        }

        ConstructionRecycleMachineType machineType = machineTypes[currentMachineIndex];
        if (machineType)
        {
            var bDidChange = SetSeatLocation(machineType.GetSeatLocation());
            if (bDidChange)
            {
                bPendingSeatMovement = true;
            }
            else
            {
                // No seat animation will play, so the completion handler is called directly to
                // turn the stage on.
                AnimationEvent_FinishedSeatMovement();
            }
        }
    }

    /// <summary>
    /// Callback handed to each stage's TurnOn. Output spawns only on the server at the last stage;
    /// otherwise the next stage starts. After output, an empty queue sends the index and seat to 3,
    /// which the finished-seat branch treats as an eject when 3 is not less than
    /// machineTypes.Length. A non-empty queue resets to -1, so the seat's return to 0 takes the
    /// next object.
    /// </summary>
    private void OnMachineComplete(ConstructionRecycleMachineType machineType)
    {
        if (currentMachineIndex == (machineTypes.Length - 1) && networkObject.IsServer())
        {
            if (readyToBeDeposited.Count == 0)
            {
                AnimationEvent_ZoomOutCamera();
                StartCoroutine(SpitOutResources(delegate
                {
                    currentMachineIndex = 3;
                    SetSeatLocation(3);
                }));
            }
            else
            {
                AnimationEvent_ZoomOutCamera();
                StartCoroutine(SpitOutResources(delegate
                {
                    currentMachineIndex = 0;
                    SetSeatLocation(0);
                    ResetMachine();
                }));
            }
        }
        else
        {
            NextMachine();
        }
    }

    /// <summary>
    /// Shows the spit-out camera to the driver and waits out its transition. It then spawns
    /// OutputCount items and reports them once every spawn callback has run.
    /// </summary>
    private IEnumerator SpitOutResources(Action onComplete)
    {
        if (outputPrefabs != null && outputSpawns != null && outputSpawns.Length > 0 && outputPrefabs.Length > 0)
        {
            if (seatActionInteract.GetDriverController())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_SHOW_SPIT_OUT, seatActionInteract.GetDriverController().networkObject.GetOwner(), true);
            }
            yield return new WaitForSeconds(spitoutCamera.GetDuration());

            // Counts spawns whose callback has not yet run; each request adds one and each
            // callback subtracts one.
            int waitIndex = 0;
            List<DynamicObject> spawnedObjects = new List<DynamicObject>();

            for (int i = 0; i < OutputCount; i++)
            {
                // Example: with one prefab and two spawn points, both items are that prefab,
                // placed at spawn 0 and spawn 1.
                DynamicObject item = outputPrefabs[i % outputPrefabs.Length];
                Transform spawnPoint = outputSpawns[i % outputSpawns.Length];
                if (spawnPoint && item)
                {
                    waitIndex++;
                    NetworkPrefab.SpawnNetworkPrefab(item.gameObject, delegate (HawkNetworkBehaviour x)
                    {
                        waitIndex--;

                        DynamicObject dynamicObjects = x as DynamicObject;
                        if (dynamicObjects)
                        {
                            spawnedObjects.Add(dynamicObjects);
                        }
                    }, spawnPoint.position, spawnPoint.rotation);
                }
            }

            networkObject.SendRPC(RPC_CLIENT_ON_ITEMS_SPIT_OUT, RPCRecievers.All);

            // Give all players time to see this effect
            yield return new WaitForSeconds(1f);
            // After the one-second delay, this also waits until every spawn callback has run, so
            // spawnedObjects is complete before it is reported.
            yield return new WaitUntil(() => waitIndex <= 0);
            if (seatActionInteract.GetDriverController())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_SHOW_SPIT_OUT, seatActionInteract.GetDriverController().networkObject.GetOwner(), false);
            }
            onResourceSpawned?.Invoke(this, spawnedObjects.ToArray());
            onComplete?.Invoke();
        }
    }

    /// <summary>
    /// Returns to idle: resets the active stage if the index is valid, then sets the index to -1,
    /// sends the seat to location 0 and clears bIsProcessing.
    /// </summary>
    public void ResetMachine()
    {
        if (currentMachineIndex >= 0 && currentMachineIndex < machineTypes.Length)
        {
            ConstructionRecycleMachineType currentMachine = machineTypes[currentMachineIndex];
            if (currentMachine)
            {
                currentMachine.ResetMachine();
            }
        }

        currentMachineIndex = -1;
        SetSeatLocation(0);
        bIsProcessing = false;
    }

    /// <summary>
    /// Switches the camera only for the local driver: true focuses spitoutCamera, and false returns
    /// to the seat's own camera focus.
    /// </summary>
    private void ClientSetShowSpitOut(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bSpat = reader.ReadBoolean();
        if (seatActionInteract && seatActionInteract.GetDriverController())
        {
            PlayerController driverController = seatActionInteract.GetDriverController();
            if (driverController.IsLocal())
            {
                if (bSpat)
                {
                    driverController.SetOwnerCameraFocus(spitoutCamera);
                }
                else
                {
                    driverController.SetOwnerCameraFocus(seatActionInteract.GetCameraFocus());
                }
            }
        }
    }

    private void ClientOnItemsSpitOut(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(spitOutItemsSound) && outputSpawns.Length > 0)
        {
            if (outputSpawns[0])
            {
                RuntimeManager.PlayOneShot(spitOutItemsSound, outputSpawns[0].position);
            }
        }
    }

    /// <summary>
    /// Messages not sent by the host are ignored. True plays the correct sound; false plays the
    /// wrong sound and the particle.
    /// </summary>
    private void ClientDeposited(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        bool bCorrect = reader.ReadBoolean();
        if (bCorrect)
        {
            if (!string.IsNullOrEmpty(depositCorrectSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, depositCorrectSound, transform.position);
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(depositWrongSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, depositWrongSound, transform.position);
            }
            if (wrongItemParticleInstance)
            {
                wrongItemParticleInstance.Play();
            }
        }
    }

    private void ClientSetCameraZoomed(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (seatCameraAnimator)
        {
            bool bCameraZoomed = reader.ReadBoolean();
            seatCameraAnimator.SetBool("bCameraZoomed", bCameraZoomed);
        }
    }

    /// <summary>
    /// Writes the seat animator's Location integer and reports whether it changed. NextMachine
    /// relies on a false result to skip waiting for a seat animation that will not play.
    /// </summary>
    private bool SetSeatLocation(int location)
    {
        var currentLocation = seatAnimator.GetInteger("Location");
        if (currentLocation == location)
        {
            return false;
        }

        seatAnimator.SetInteger("Location", location);
        return true;
    }

    public ActionEnterExitInteract GetSeat()
    {
        return seatActionInteract;
    }
}
