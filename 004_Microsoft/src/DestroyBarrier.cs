/*
 * Server-side kill volume: a solid collider entering it is traced to its network behaviour.
 * Players are killed, vehicles and props are destroyed, each only when its flag is set, and the
 * object is then deactivated.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Collider))]
[DisallowMultipleComponent]
public class DestroyBarrier : MonoBehaviour
{
	[SerializeField]
	private bool bDestroyCharacters = true;

	[SerializeField]
	private bool bDestroyVehicles = true;

	[SerializeField]
	private bool bDestroyProps = true;

	private void OnTriggerEnter(Collider other)
	{
		// Only the server acts, and trigger colliders are ignored.
		if (!HawkNetworkManager.DefaultInstance.IsServer() || other.isTrigger)
		{
			return;
		}
		HawkNetworkBehaviour networkBehaviour = other.GetComponentElseParent<HawkNetworkBehaviour>();
		if (networkBehaviour == null)
		{
			return;
		}
		HawkNetworkObject networkObject = networkBehaviour.networkObject;
		if (networkObject == null)
		{
			return;
		}
		// When a type's flag is off, the later branches are checked and the chain ends at the
		// final return, leaving the object untouched.
		if (networkBehaviour is PlayerCharacter playerCharacter && bDestroyCharacters)
		{
			if (!playerCharacter)
			{
				return;
			}
			playerCharacter.Kill(0f);
		}
		else if (networkBehaviour is PlayerVehicle playerVehicle && bDestroyVehicles)
		{
			// Hits from wheel colliders are ignored, so only the vehicle's body destroys it.
			if (other.GetComponentElseParent<WheelCollider>() || !playerVehicle)
			{
				return;
			}
			playerVehicle.DestroyGameObject();
		}
		else if (networkBehaviour is DynamicObject && bDestroyProps)
		{
			networkObject.Destroy();
		}
		else
		{
			return;
		}
		// Only reached when one branch acted; hides the object at once.
		networkBehaviour.gameObject.SetActive(false);
	}
}
