/*
 * On the server only, toggles the sibling conveyor belt on and off at random intervals drawn
 * between the min and max settings. It checks elapsed time every frame in a coroutine started from
 * NetworkStart.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConveyorBeltSwitcher : HawkNetworkSubBehaviour
{
	[SerializeField]
	[Range(0.5f, 20f)]
	private float randomIntervalMin = 1f;

	[SerializeField]
	[Range(0.5f, 20f)]
	private float randomIntervalMax = 1f;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			StartCoroutine(ServerUpdate());
		}
	}

	private IEnumerator ServerUpdate()
	{
		float interval = GetNextInterval();
		float time = Time.time;
		ConveyorBeltPlatform conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
		while (true)
		{
			yield return null;
			// For example, starting at time 10 with interval 3.2, the toggle fires on the first
			// frame at or after 13.2. The timer and interval are then reset.
			if (Time.time - time >= interval)
			{
				time = Time.time;
				interval = GetNextInterval();
				conveyorBeltPlatform.SetIsOn(!conveyorBeltPlatform.IsOn());
			}
		}
	}

	private float GetNextInterval()
	{
		return Random.Range(randomIntervalMin, randomIntervalMax);
	}
}
