/*
 * When a collider belonging to a PlayerCharacter enters, destroys the network objects of the
 * listed behaviours and of every component registered under the listed GUID keys. A 0.2-second
 * cooldown limits repeats.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class DestroyNetworkBehaviourOnTriggerGUID : MonoBehaviour
{
	[SerializeField]
	private HawkNetworkBehaviour[] destroyBehaviours;

	[SerializeField]
	private string[] destroyGUIDs;

	private float time;

	private void OnTriggerEnter(Collider other)
	{
		// Entries less than 0.2 s after the last accepted one are ignored; for example, an entry
		// at 5.1 after one at 5.0 does nothing.
		if (!(Time.time - time < 0.2f) && other.GetComponentInParent<PlayerCharacter>())
		{
			// Timestamp is set before any work, so the cooldown starts even if nothing is
			// destroyed.
			time = Time.time;
			if (destroyBehaviours == null)
			{
				return;
			}
			foreach (HawkNetworkBehaviour hawkNetworkBehaviour in destroyBehaviours)
			{
				if (hawkNetworkBehaviour && hawkNetworkBehaviour.networkObject != null)
				{
					hawkNetworkBehaviour.networkObject.Destroy();
				}
			}
			foreach (string key in destroyGUIDs)
			{
				List<GUIDComponent> gUIDComponents = GUIDComponentManager.Instance.GetGUIDComponents(key);
				// No components are registered under this key.
				if (gUIDComponents == null)
				{
					continue;
				}
				foreach (GUIDComponent item in gUIDComponents)
				{
					HawkNetworkBehaviour networkBehaviour = item.GetComponent<HawkNetworkBehaviour>();
					if (networkBehaviour && networkBehaviour.networkObject != null)
					{
						networkBehaviour.networkObject.Destroy();
					}
				}
			}
		}
	}
}
