/*
 * Moves a networked lift platform between a list of floors. The server runs all motion in
 * FixedUpdate, and clients follow through two RPCs. A floor request from GoToFloor or the
 * next/previous helpers sets a target, enters the moving state and first closes the car doors and
 * the doors of the floor being left. Once the doors report arrival, the lift slides to the target
 * with its own doors held shut, and on arrival the car doors and the new floor's doors open again.
 * bDoorsInMotion picks, on each physics step, between door simulation and lift travel.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;
using EventInstance = FMOD.Studio.EventInstance;

[DisallowMultipleComponent]
public class Elevator : StaticObject, IGrabInteract, IModGrabbable
{
    public delegate void OnMovingChangedDelegate(bool bMoving);

    public delegate void OnReachedFloor(int floorNum);

    /// <summary>
    /// Units per second handed to MoveTowards each physics step; with a 0.02 s fixed step the
    /// platform covers 0.1 units per step.
    /// </summary>
    private const float ElevatorSpeed = 5f;
    /// <summary>
    /// Door panel speed in units per second; with the default doorDistance of 1.5 and a 0.02 s step
    /// a panel needs 30 steps to open fully.
    /// </summary>
    private const float ElevatorDoorSpeed = 2.5f;
    /// <summary>
    /// Raised on each real change of the moving state, on server and clients alike, after the sound
    /// and RPC handling in SetMoving.
    /// </summary>
    public OnMovingChangedDelegate onMovingChanged;
    /// <summary>
    /// Raised with the floor index on each arrival, and again whenever Refresh is called.
    /// </summary>
    public OnReachedFloor onReachedFloor;

    /// <summary>
    /// Opening axis in the door parent's space: the left panel moves along it and the right panel
    /// against it, each by doorDistance.
    /// </summary>
    [SerializeField] private Vector3 doorDirection = new(0, 0, 1);
    [SerializeField] private float doorDistance = 1.5f;

    [Header("Sound")] [SerializeField, EventRef]
    private string movingSound = "event:/Objects/Objects_Elevator_Small";

    [SerializeField, EventRef]
    private string reachedSound = "event:/Objects/Objects_Elevator_Ding";

    private byte RPC_CLIENT_MOVING;
    private byte RPC_CLIENT_REACHED_FLOOR;

    [Header("Elevator")] [SerializeField] private ElevatorDoor elevatorDoor;

    [SerializeField] private ElevatorFloor[] elevatorFloors;

    [SerializeField] private Platform liftItself;

    [SerializeField] private int currentFloorIndex;

    [SerializeField] private SoundRoomData soundRoom;

    private Rigidbody liftRigidbody;

    private int targetFloorIndex;

    private bool bMoving;

    /// <summary>
    /// When true the door simulation drives the matching doors toward their closed poses, when
    /// false toward their open ones.
    /// </summary>
    private bool bCloseElevatorDoors;
    private bool bCloseCurrentFloorDoors;

    /// <summary>
    /// Chooses what the server simulates each step: doors while true, lift travel while false.
    /// </summary>
    private bool bDoorsInMotion;
    private ElevatorFloor currentFloor;
    private ElevatorFloor targetFloor;

    /// <summary>
    /// Looping travel sound; a valid handle means it is playing, and ReachedFloor_Internal checks
    /// that before playing the ding.
    /// </summary>
    private EventInstance movingEvent;

    /// <summary>
    /// Makes the lift rigidbody kinematic so it moves only through MovePosition, then hands that
    /// rigidbody to the car door before starting each floor.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        if (liftItself)
        {
            liftRigidbody = liftItself.GetRigidbody();
        }

        if (liftRigidbody)
        {
            liftRigidbody.isKinematic = true;
        }

        elevatorDoor.Start(true, liftRigidbody);

        foreach (var floor in elevatorFloors)
        {
            floor.Start();
        }
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_CLIENT_REACHED_FLOOR = networkObject.RegisterRPC(ClientReachedFloor);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            ServerFixedUpdate();
        }
    }

    private void ServerFixedUpdate()
    {
        if (!bDoorsInMotion)
        {
            ServerSimulateLiftMovement();
        }
        else
        {
            ServerSimulateDoors();
        }
    }

    /// <summary>
    /// Advances the lift one step toward the target floor; nothing happens unless the lift is
    /// moving and no door phase is pending.
    /// </summary>
    private void ServerSimulateLiftMovement()
    {
        if (targetFloor == null || !targetFloor.floorTransform)
        {
            return;
        }

        if (!liftRigidbody)
        {
            return;
        }

        if (bMoving && !bDoorsInMotion)
        {
            var currentPosition = liftRigidbody.position;
            var targetPosition = targetFloor.floorTransform.position;
            var newPosition = Vector3.MoveTowards(currentPosition, targetPosition, Time.fixedDeltaTime * ElevatorSpeed);

            liftRigidbody.MovePosition(newPosition);

            // Snaps the car doors to their closed pose every step so they stay with the moving
            // platform rather than trailing at door speed.
            ServerSimulateDoor(elevatorDoor, false, true);
            const float distFloor2Floor = 0.1f;
            // Arrival is accepted within 0.1 units, and the target then becomes the current floor.
            if (Vector3.Distance(liftRigidbody.position, targetFloor.floorTransform.position) < distFloor2Floor)
            {
                currentFloor = targetFloor;
                currentFloorIndex = targetFloorIndex;

                ServerOnFloorReached(currentFloorIndex);
            }
        }
    }

    /// <summary>
    /// Returns to door mode with both door sets told to open. currentFloor already points at the
    /// new floor, so its doors are the ones that open. SetMoving(false) runs first so the travel
    /// sound handle is cleared before ReachedFloor checks it for the ding.
    /// </summary>
    private void ServerOnFloorReached(int floor)
    {
        bCloseElevatorDoors = false;
        bDoorsInMotion = true;
        bCloseCurrentFloorDoors = false;

        SetMoving(false);
        ReachedFloor(floor);
    }

    private void ServerSimulateDoors()
    {
        var ret = false;

        // ret turns true if any door has not reached its target. Door mode ends only on a step
        // where the car door, and the current floor door if there is one, both report arrival.
        ret |= !ServerSimulateDoor(elevatorDoor, !bCloseElevatorDoors);

        if (currentFloor != null && currentFloor.floorTransform)
        {
            ret |= !ServerSimulateDoor(currentFloor.floorDoor, !bCloseCurrentFloorDoors);
        }

        if (!ret)
        {
            bDoorsInMotion = false;
        }
    }

    /// <summary>
    /// Moves one door pair toward its open or closed pose and returns whether it has arrived. A
    /// door with a missing side counts as arrived, so it never holds up the sequence. With bSnap
    /// the panels jump straight to the target and the result is always true.
    /// </summary>
    private bool ServerSimulateDoor(ElevatorDoor door, bool bIsOpen, bool bSnap = false)
    {
        if (door == null || !door.leftSideDoor || !door.rightSideDoor)
        {
            return true;
        }

        Vector3 leftSideTargetPosition,
            rightSideTargetPosition,
            leftSideCurrentPosition,
            rightSideCurrentPosition;

        // For doors riding on the car, the stored closed positions are local to each panel's
        // parent so they follow the lift; for other doors they are used as world positions.
        if (!bIsOpen)
        {
            // Target position for doors when closed
            if (door.bAttachedToElevator)
            {
                leftSideTargetPosition =
                    door.leftSideDoor.parent.TransformPoint(door.leftSideDoorClosedPosition);
                rightSideTargetPosition =
                    door.rightSideDoor.parent.TransformPoint(door.rightSideDoorClosedPosition);
            }
            else
            {
                leftSideTargetPosition = door.leftSideDoorClosedPosition;
                rightSideTargetPosition = door.rightSideDoorClosedPosition;
            }
        }
        else
        {
            // Target position for doors when open
            var localDoorDirection = door.leftSideDoor.transform.parent.TransformDirection(doorDirection);

            if (door.bAttachedToElevator)
            {
                leftSideTargetPosition =
                    door.leftSideDoor.parent.TransformPoint(door.leftSideDoorClosedPosition) +
                    localDoorDirection * doorDistance;
                rightSideTargetPosition =
                    door.rightSideDoor.parent.TransformPoint(door.rightSideDoorClosedPosition) -
                    localDoorDirection * doorDistance;
            }
            else
            {
                leftSideTargetPosition =
                    door.leftSideDoorClosedPosition + localDoorDirection * doorDistance;
                rightSideTargetPosition =
                    door.rightSideDoorClosedPosition - localDoorDirection * doorDistance;
            }
        }

        leftSideCurrentPosition = door.leftSideRigidbody.position;
        rightSideCurrentPosition = door.rightSideRigidbody.position;

        if (!bSnap)
        {
            // Determine elevator door to move towards position based on open or closed
            const float doorSpeed = ElevatorDoorSpeed;

            var newLeftSidePosition =
                Vector3.MoveTowards(leftSideCurrentPosition, leftSideTargetPosition,
                    Time.fixedDeltaTime * doorSpeed);
            var newRightSidePosition =
                Vector3.MoveTowards(rightSideCurrentPosition, rightSideTargetPosition,
                    Time.fixedDeltaTime * doorSpeed);

            door.leftSideRigidbody.MovePosition(newLeftSidePosition);
            door.rightSideRigidbody.MovePosition(newRightSidePosition);

            // Distances use the panel positions from before this step's move, so arrival is
            // reported on a step that starts within 0.05 units.
            var leftDistance = Vector3.Distance(leftSideCurrentPosition, leftSideTargetPosition);
            var rightDistance =
                Vector3.Distance(rightSideCurrentPosition, rightSideTargetPosition);

            const float distanceThreshold = 0.05f;
            var ret1 = leftDistance <= distanceThreshold;
            var ret2 = rightDistance <= distanceThreshold;

            return ret1 && ret2;
        }

        door.leftSideRigidbody.MovePosition(leftSideTargetPosition);
        door.rightSideRigidbody.MovePosition(rightSideTargetPosition);

        return true;
    }

    /// <summary>
    /// Ignores indexes at or past the floor count, floors without a transform and floors whose
    /// predicate is false. Otherwise it records the target and starts the door-closing phase;
    /// travel begins only once those doors finish.
    /// </summary>
    public void GoToFloor(int floor)
    {
        if (floor >= elevatorFloors.Length)
        {
            return;
        }

        var floorInst = elevatorFloors[floor];
        if (floorInst.floorTransform)
        {
            if (floorInst.canReachedPredicate == null || floorInst.canReachedPredicate.IsTrue())
            {
                targetFloor = floorInst;
                targetFloorIndex = floor;

                SetMoving(true);

                bDoorsInMotion = true;
                bCloseElevatorDoors = true;

                // The departure floor's doors close too, since currentFloor still refers to it at
                // this point.
                bCloseCurrentFloorDoors = true;
            }
        }
    }

    /// <summary>
    /// Replays the current floor through the arrival path, raising onReachedFloor and, on the
    /// server, sending the RPC again.
    /// </summary>
    public void Refresh()
    {
        ReachedFloor(currentFloorIndex);
    }

    public void NextFloor()
    {
        NextFloor_Loop();
    }

    public void NextFloor_Loop()
    {
        NextFloor_Internal(1);
    }

    public void NextFloor_NoLoop()
    {
        NextFloor_Internal(1, false);
    }

    /// <summary>
    /// Searches upward one offset at a time, recursing past floors that lack a transform or fail
    /// their predicate. Without looping, stepping past the last floor ends the search. With looping
    /// the index always stays in range, so only the 100-offset cap ends a search that finds no
    /// reachable floor.
    /// </summary>
    private void NextFloor_Internal(int offset = 1, bool bLoop = true)
    {
        int floorIndex;

        if (bLoop)
        {
            // With 3 floors, current 2 and offset 1, this gives 0. Larger offsets keep wrapping,
            // so looping tries floor 1 and upward after floor 0.
            floorIndex = elevatorFloors.Length > 0 ? (currentFloorIndex + offset) % elevatorFloors.Length : 0;
        }
        else
        {
            floorIndex = currentFloorIndex + offset;
        }

        if (floorIndex >= elevatorFloors.Length)
        {
            return;
        }

        if (offset >= 100)
        {
            Debug.LogWarning("There is no floor to go to");
            return;
        }

        var floor = elevatorFloors[floorIndex];
        if (floor.floorTransform)
        {
            if (floor.canReachedPredicate == null || floor.canReachedPredicate.IsTrue())
            {
                GoToFloor(floorIndex);
            }
            else
            {
                NextFloor_Internal(offset + 1, bLoop);
            }
        }
        else
        {
            NextFloor_Internal(offset + 1, bLoop);
        }
    }

    public void PreviousFloor_Loop()
    {
        PreviousFloor_Internal(1);
    }

    public void PreviousFloor_NoLoop()
    {
        PreviousFloor_Internal(1, false);
    }

    public void PreviousFloor(bool bLoop = true)
    {
        PreviousFloor_Loop();
    }

    /// <summary>
    /// Downward counterpart of the next-floor search. The double modulo keeps the looped index
    /// non-negative: with 3 floors, current 0 and offset 1, (-1 % 3 + 3) % 3 gives 2. With no
    /// floors the looped index is -1, and without looping any index below 0 ends the search.
    /// </summary>
    private void PreviousFloor_Internal(int offset = 1, bool bLoop = true)
    {
        int floorIndex;
        if (bLoop)
        {
            floorIndex = elevatorFloors.Length > 0
                ? ((currentFloorIndex - offset) % elevatorFloors.Length + elevatorFloors.Length) % elevatorFloors.Length
                : -1;
        }
        else
        {
            floorIndex = currentFloorIndex - offset;
        }

        if (floorIndex < 0)
        {
            return;
        }

        if (offset >= 100)
        {
            Debug.LogWarning("There is no floor to go to");
            return;
        }

        var floor = elevatorFloors[floorIndex];
        if (floor.floorTransform)
        {
            if (floor.canReachedPredicate == null || floor.canReachedPredicate.IsTrue())
            {
                GoToFloor(floorIndex);
            }
            else
            {
                PreviousFloor_Internal(offset + 1, bLoop);
            }
        }
        else
        {
            PreviousFloor_Internal(offset + 1, bLoop);
        }
    }

    /// <summary>
    /// If the lift is destroyed mid-trip, the travel sound is cut at once and its handle freed.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (movingEvent.isValid())
        {
            movingEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            movingEvent.release();
            movingEvent.clearHandle();
        }
    }

    /// <summary>
    /// Only real changes pass. Starting creates the travel sound attached to the lift; stopping
    /// triggers its cue and releases it. The RPC goes out only from the server and only when the
    /// sound handle changed. Clients apply it through this same method, so their sounds follow but
    /// they never resend.
    /// </summary>
    private void SetMoving(bool bMoving)
    {
        if (this.bMoving == bMoving)
        {
            return;
        }

        this.bMoving = bMoving;

        var bDoSendRPC = false;

        if (bMoving)
        {
            if (!movingEvent.isValid())
            {
                movingEvent = WobblySoundRoomManager.CreateInstance(soundRoom, movingSound, 1f);
                RuntimeManager.AttachInstanceToGameObject(movingEvent, liftRigidbody.transform, liftRigidbody);
                movingEvent.start();

                bDoSendRPC = true;
            }
        }
        else
        {
            if (movingEvent.isValid())
            {
                movingEvent.triggerCue();
                movingEvent.release();
                movingEvent.clearHandle();

                bDoSendRPC = true;
            }
        }

        if (networkObject != null && networkObject.IsServer() && bDoSendRPC)
        {
            networkObject.SendRPC(RPC_CLIENT_MOVING, true, RPCRecievers.All, bMoving);
        }

        onMovingChanged?.Invoke(bMoving);
    }

    /// <summary>
    /// Applies the arrival locally and, on the server, forwards it to all receivers with the floor
    /// index packed into one byte.
    /// </summary>
    private void ReachedFloor(int floorNum)
    {
        ReachedFloor_Internal(floorNum);
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_REACHED_FLOOR, true, RPCRecievers.All, (byte)floorNum);
        }
    }

    private void ReachedFloor_Internal(int floorNum)
    {
        currentFloorIndex = floorNum;
        // The ding plays only while no travel sound is active, which holds on the arrival path
        // because SetMoving(false) has already cleared the handle.
        if (!movingEvent.isValid() && reachedSound != null && reachedSound.Length > 0)
        {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, reachedSound, liftRigidbody.gameObject);
        }

        onReachedFloor?.Invoke(floorNum);
    }

    /// <summary>
    /// The server applied the change before sending, so it skips its own copy.
    /// </summary>
    private void ClientReachedFloor(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var floor = reader.ReadByte();
        ReachedFloor_Internal(floor);
    }

    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var bMoving = reader.ReadBoolean();
        SetMoving(bMoving);
    }

    public bool IsMoving()
    {
        return bMoving;
    }

    /// <summary>
    /// Checks the index range and the predicate only; unlike GoToFloor it does not look at the
    /// floor transform.
    /// </summary>
    public bool CanReachFloor(int floorNum)
    {
        return floorNum >= 0 && elevatorFloors.Length > floorNum &&
               (elevatorFloors[floorNum].canReachedPredicate == null ||
                elevatorFloors[floorNum].canReachedPredicate.IsTrue());
    }

    public int GetCurrentFloorNum()
    {
        return currentFloorIndex;
    }

    /// <summary>
    /// Returns the floor count, not the top index: with 3 floors this gives 3, while the highest
    /// index is 2.
    /// </summary>
    public int GetMaxFloorNum()
    {
        return elevatorFloors.Length;
    }

    private void OnDrawGizmosSelected()
    {
        if (elevatorFloors == null)
        {
            return;
        }

        Gizmos.color = Color.blue;

        foreach (var floor in elevatorFloors)
        {
            if (floor.floorTransform)
            {
                Gizmos.DrawCube(floor.floorTransform.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    /// <summary>
    /// The grab interfaces are implemented, but the lift reports itself as not grabbable and both
    /// grab callbacks do nothing.
    /// </summary>
    public bool IsGrabbable()
    {
        return false;
    }
}
