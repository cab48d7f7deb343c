/*
 * Opens a hinged door when the first vehicle enters the trigger, and closes it when the last
 * vehicle leaves, by moving the hinge spring's target between openTargetAngle and zero.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerTransportBoat : MonoBehaviour
{
    [SerializeField]
    private HingeJoint transportDoorHinge;

    /// <summary>
    /// Hinge spring target in degrees while the door is open.
    /// </summary>
    [SerializeField]
    private float openTargetAngle = 75f;

    [SerializeField]
    private VehicleTriggerEvent vehicleTriggerEvent;

    private void Awake()
    {
        if (vehicleTriggerEvent)
        {
            vehicleTriggerEvent.onFirstVehicleEntered += OnFirstVehicleEntered;
            vehicleTriggerEvent.onLastVehicleExited += OnLastVehicleExited;
        }
    }

    private void OnFirstVehicleEntered(PlayerVehicle playerVehicle)
    {
        if (transportDoorHinge)
        {
            // JointSpring is a struct, so it must be copied, changed and assigned back, or the
            // change is lost.
            JointSpring spring = transportDoorHinge.spring;
            spring.targetPosition = openTargetAngle;
            transportDoorHinge.spring = spring;
        }
    }

    private void OnLastVehicleExited(PlayerVehicle playerVehicle)
    {
        if (transportDoorHinge)
        {
            JointSpring spring = transportDoorHinge.spring;
            spring.targetPosition = 0f;
            transportDoorHinge.spring = spring;
        }
    }
}
