/*
 * Forwards its trigger's enter and exit events to the CarryRigidbodies set by SetMaster; until
 * that is set, triggers are ignored.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class CarryRigidbodiesSensor : MonoBehaviour
{
	private CarryRigidbodies master;

	private void OnTriggerEnter(Collider other)
	{
		if (master)
		{
			master.OnSensorColliderEnter(other);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (master)
		{
			master.OnSensorColliderExit(other);
		}
	}

	public void SetMaster(CarryRigidbodies master)
	{
		this.master = master;
	}
}
