/*
 * Once its network object starts, schedules this object to vanish and be destroyed after the
 * configured number of seconds.
 */
using HawkNetworking;
using UnityEngine;

public class VanishAndDestroyAfter : HawkNetworkSubBehaviour
{
	[SerializeField]
	private float seconds = 1f;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		VanishComponent.VanishAndDestroy(gameObject, seconds);
	}
}
