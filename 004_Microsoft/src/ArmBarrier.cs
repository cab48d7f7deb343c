/*
 * Raises and lowers a hinged barrier arm as vehicles pass through its sensor triggers, acting only
 * on the server. The trigger callbacks look for an IVehicle on the collider's object or its
 * parents and count how many sensor colliders each vehicle is inside. When a vehicle is first
 * tracked, the hinge spring is driven to the open angle, and when the last tracked vehicle leaves,
 * it is driven back to 0. Counting per vehicle keeps the arm open while a vehicle still touches
 * any sensor.
 */
using UnityEngine;
using System.Collections.Generic;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject), typeof(HawkTransformSync))]
public class ArmBarrier : MonoBehaviour
{
	const float OpenAngle = 75f;

	[SerializeField] HingeJoint armJoint;

	StaticObject staticObject;

	private void Awake()
	{
		staticObject = GetComponent<StaticObject>();
	}

	private void OnFirstVehicleEnter()
	{
		if (armJoint)
		{
			// JointSpring is a struct, so it has to be copied, changed and assigned back to the
			// joint for the new target to take effect.
			JointSpring spring = armJoint.spring;
			spring.targetPosition = OpenAngle;
			armJoint.spring = spring;
		}
	}

	private void OnLastVehicleExit()
	{
		JointSpring spring = armJoint.spring;
		spring.targetPosition = 0f;
		armJoint.spring = spring;
	}

	/// <summary>
	/// Maps each vehicle to the number of sensor colliders it is currently inside. For example,
	/// touching two sensors gives 2, and the vehicle is removed only when both have been exited.
	/// </summary>
	Dictionary<IVehicle, int> vehiclesInSensors = new Dictionary<IVehicle, int>();

	private void OnVehicleEnter(IVehicle vehicle, Collider collider)
	{
		// A vehicle that is already tracked only bumps its count and does not reopen the arm.
		if (vehiclesInSensors.TryGetValue(vehicle, out int vehicleInSensorCount))
		{
			vehiclesInSensors[vehicle]++;
			return;
		}

		vehiclesInSensors.Add(vehicle, 1);
		if (vehiclesInSensors.Count >= 1)
		{
			OnFirstVehicleEnter();
		}
	}

	private void OnVehicleExit(IVehicle vehicle, Collider collider)
	{
		if (vehiclesInSensors.TryGetValue(vehicle, out int vehicleInSensorCount))
		{
			// Decrements in place and reads the new value back. For example, 2 becomes 1, so the
			// vehicle stays tracked.
			vehicleInSensorCount = --vehiclesInSensors[vehicle];
			if (vehicleInSensorCount <= 0)
			{
				vehiclesInSensors.Remove(vehicle);
				if (vehiclesInSensors.Count <= 0)
				{
					OnLastVehicleExit();
				}
			}
		}
	}

	public void OnSensorTriggerEnter(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
	{
		// Vehicle counting and arm movement happen only on the server instance of the network
		// object.
		if (!staticObject || staticObject.networkObject == null || !staticObject.networkObject.IsServer())
			return;

		IVehicle vehicle = collider.gameObject.GetComponentElseParent<IVehicle>();
		if (vehicle != null)
		{
			OnVehicleEnter(vehicle, collider);
		}
	}

	public void OnSensorTriggerExit(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
	{
		if (!staticObject || staticObject.networkObject == null || !staticObject.networkObject.IsServer())
			return;

		IVehicle vehicle = collider.gameObject.GetComponentElseParent<IVehicle>();
		if (vehicle != null)
		{
			OnVehicleExit(vehicle, collider);
		}
	}
}
