using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks how many solid colliders of each clock overlap the area, so a clock with several
/// colliders enters once and exits once.
/// </summary>
public class DreamAlarmClockLockedArea : MonoBehaviour
{
	private Dictionary<DreamAlarmClock, int> clockColliders = new Dictionary<DreamAlarmClock, int>();

	private void OnTriggerEnter(Collider other)
	{
		if (!other.isTrigger)
		{
			DreamAlarmClock componentInParent = other.GetComponentInParent<DreamAlarmClock>();
			if (componentInParent)
			{
				if (clockColliders.ContainsKey(componentInParent))
				{
					clockColliders[componentInParent]++;
					return;
				}
				clockColliders.Add(componentInParent, 1);
				componentInParent.OnServerEnteredBadArea();
			}
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (!other.isTrigger)
		{
			DreamAlarmClock componentInParent = other.GetComponentInParent<DreamAlarmClock>();
			if (componentInParent && clockColliders.ContainsKey(componentInParent))
			{
				Dictionary<DreamAlarmClock, int> obj = clockColliders;
				int num = obj[componentInParent] - 1;
				obj[componentInParent] = num;
				if (num <= 0)
				{
					clockColliders.Remove(componentInParent);
					componentInParent.OnServerExitedBadArea();
				}
			}
		}
	}

	/// <summary>
	/// The counts aren't cleared here, so re-enabling while clocks are still inside would exit them
	/// again.
	/// </summary>
	private void OnDisable()
	{
		foreach (KeyValuePair<DreamAlarmClock, int> clockCollider in clockColliders)
		{
			if (clockCollider.Key)
			{
				clockCollider.Key.OnServerExitedBadArea();
			}
		}
	}
}
