/*
 * Opens and closes the ambulance's two hinge doors on the server. On each fixed step a shared
 * angle moves toward open or closed and is written into both door springs in mirrored directions.
 * ToggleDoor reverses the direction and starts movement. The whole door state is copied to a
 * replacement object when the vehicle is swapped.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleAmbulance : MonoBehaviour
{
    private const float DoorSpeed = 200;
    private const float DoorClosed = 0;
    private const float DoorOpen = 90;

    [SerializeField]
    private HingeJoint leftDoorJoint;
    [SerializeField]
    private HingeJoint rightDoorJoint;
    private PlayerVehicle playerVehicle;
    private bool bIsOpening;
    private bool bIsMoving;
	/// <summary>
	/// Spring copies are cached in Awake. Only targetPosition changes later, so each joint's other
	/// spring settings are kept.
	/// </summary>
	private JointSpring leftDoorSpring;
	private JointSpring rightDoorSpring;
    private float rotation;

    private void Awake()
	{
        playerVehicle = GetComponent<PlayerVehicle>();
        if(leftDoorJoint && rightDoorJoint)
        {
            leftDoorSpring = leftDoorJoint.spring;
            rightDoorSpring = rightDoorJoint.spring;
        }

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if(worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
	}

    private void FixedUpdate()
	{
        // Door movement runs only on the server, and only while a move is in progress.
        if (!bIsMoving || !playerVehicle || playerVehicle.networkObject == null || !playerVehicle.networkObject.IsServer())
        {
            return;
        }

        if (!leftDoorJoint || !rightDoorJoint)
        {
            return;
        }

        if (bIsOpening)
        {
            // At 200°/s and a 0.02 s step, the angle gains 4° per step, so a full 90° swing takes
            // 23 steps. MoveTowards lands exactly on the target, which lets IsDoorOpened compare
            // with ==.
            rotation = Mathf.MoveTowards(rotation, DoorOpen, Time.fixedDeltaTime * DoorSpeed);
            bIsMoving = !IsDoorOpened();
        }
        else
        {
            rotation = Mathf.MoveTowards(rotation, DoorClosed, Time.fixedDeltaTime * DoorSpeed);
            bIsMoving = !IsDoorClosed();
        }

        rotation = Mathf.Clamp(rotation, 0f, DoorOpen);

        leftDoorSpring.targetPosition = rotation;
        // The right door's target is negated so the two doors swing in mirrored directions.
        rightDoorSpring.targetPosition = -rotation;

        leftDoorJoint.spring = leftDoorSpring;
        rightDoorJoint.spring = rightDoorSpring;
    }

    public bool IsDoorOpened()
    {
        return rotation == DoorOpen;
    }

    public bool IsDoorClosed()
    {
        return rotation == DoorClosed;
    }

    public void ToggleDoor()
    {
        bIsMoving = true;
        // Reversing mid-swing continues from the current angle rather than restarting.
        bIsOpening = !bIsOpening;
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if(networkBehaviour)
        {
            // Copies spring targets, door poses, angle and movement flags, so the replacement
            // continues the same motion.
            PlayerVehicleAmbulance ambulance = networkBehaviour.GetComponent<PlayerVehicleAmbulance>();
            if(ambulance && leftDoorJoint && rightDoorJoint)
            {
                ambulance.leftDoorJoint.spring = this.leftDoorSpring;
                ambulance.rightDoorJoint.spring = this.rightDoorSpring;
                ambulance.leftDoorJoint.transform.localRotation = leftDoorJoint.transform.localRotation;
                ambulance.rightDoorJoint.transform.localRotation = rightDoorJoint.transform.localRotation;
                ambulance.leftDoorSpring = this.leftDoorSpring;
                ambulance.rightDoorSpring = this.rightDoorSpring;
                ambulance.rotation = this.rotation;
                ambulance.bIsOpening = this.bIsOpening;
                ambulance.bIsMoving = this.bIsMoving;
            }
        }
    }
}
