/*
 * Tells each alarm clock when it enters or leaves this trigger area. The area counts each clock's
 * solid colliders, so a clock with several colliders reports entry only on the first and exit only
 * when the last one leaves. Disabling the area reports an exit for every clock still tracked.
 */
using System.Collections.Generic;
using UnityEngine;

public class DreamAlarmClockLockedArea : MonoBehaviour
{
	private Dictionary<DreamAlarmClock, int> clockColliders = new Dictionary<DreamAlarmClock, int>();

	private void OnTriggerEnter(Collider other)
	{
		// Trigger colliders are not counted.
		if (!other.isTrigger)
		{
			DreamAlarmClock alarmClock = other.GetComponentInParent<DreamAlarmClock>();
			if (alarmClock)
			{
				if (clockColliders.ContainsKey(alarmClock))
				{
					clockColliders[alarmClock]++;
					return;
				}
				clockColliders.Add(alarmClock, 1);
				alarmClock.OnServerEnteredBadArea();
			}
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (!other.isTrigger)
		{
			DreamAlarmClock alarmClock = other.GetComponentInParent<DreamAlarmClock>();
			if (alarmClock && clockColliders.ContainsKey(alarmClock))
			{
				int colliderCount = clockColliders[alarmClock] - 1;
				clockColliders[alarmClock] = colliderCount;
				if (colliderCount <= 0)
				{
					clockColliders.Remove(alarmClock);
					alarmClock.OnServerExitedBadArea();
				}
			}
		}
	}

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
