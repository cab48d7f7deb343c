/*
 * Keeps the vehicle upright: on each physics step while the vehicle is enabled, it applies roll
 * torque toward a local Z angle of zero, using the movement component's rigidbody.
 */
using UnityEngine;

/// <summary>
/// Auto balances the upright rotation of the vehicle.
/// </summary>
[DisallowMultipleComponent]
public class Scooter : MonoBehaviour
{
    [SerializeField] float force = 2.0f;

    Rigidbody rigidbody;

    void Start()
    {
        PlayerVehicle vehicle = GetComponent<PlayerVehicle>();
        if (vehicle)
        {
            OnVehicleEnabledChanged(vehicle.IsVehicleEnabled());
            vehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        }

        var vehicleMovement = vehicle.GetVehicleMovementBase();
        if (vehicleMovement)
        {
            rigidbody = vehicleMovement.GetRigidbody();
        }
    }

    void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        enabled = bVehicleEnabled;
    }

    void FixedUpdate()
    {
        // DeltaAngle gives the signed shortest difference: a roll of 350° yields +10 and a roll of
        // 20° yields -20. The torque is that value times force.
        float angle = Mathf.DeltaAngle(transform.localEulerAngles.z, 0);
        rigidbody.AddRelativeTorque(Vector3.forward * angle * this.force, ForceMode.Acceleration);
    }
}
