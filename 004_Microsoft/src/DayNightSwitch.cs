/*
 * Shows one set of objects by day and another by night. It applies the cycle's current state at
 * Start, then switches on the day and night callbacks until the component is destroyed.
 */
using UnityEngine;
public class DayNightSwitch : MonoBehaviour
{
	[SerializeField]
	private GameObject[] dayGameObjects;
	[SerializeField]
	private GameObject[] nightGameObjects;
	private DayNightCycle nightCycle;

	private void Start()
	{
		nightCycle = DayNightCycle.Instance;
		// ReferenceEquals bypasses Unity's overloaded null check, so only a truly missing Instance
		// skips subscribing.
		if (!ReferenceEquals(nightCycle, null))
		{
			nightCycle.onDay.AddCallback(OnDay);
			nightCycle.onNight.AddCallback(OnNight);

			if (nightCycle.IsDayFast())
			{
				OnDay();
			}
			else
			{
				OnNight();
			}
		}
	}

	private void OnDestroy()
	{
		if (!ReferenceEquals(nightCycle, null))
		{
			nightCycle.onDay.RemoveCallback(OnDay);
			nightCycle.onNight.RemoveCallback(OnNight);
		}
	}

	void OnDay()
	{
		SetDay(true);
	}

	void OnNight()
	{
		SetDay(false);
	}

	void SetDay(bool bDay)
	{
		GameObject[] toEnable;
		GameObject[] toDisable;
		if (bDay)
		{
			toEnable = dayGameObjects;
			toDisable = nightGameObjects;
		}
		else
		{
			toEnable = nightGameObjects;
			toDisable = dayGameObjects;
		}

		// Null arrays and destroyed entries are skipped, and the new set is enabled before the old
		// set is disabled.
		if (toEnable != null)
		{
			for (int i = 0; i < toEnable.Length; i++)
			{
				if (toEnable[i])
				{
					toEnable[i].SetActive(true);
				}
			}
		}

		if (toDisable != null)
		{
			for (int i = 0; i < toDisable.Length; i++)
			{
				if (toDisable[i])
				{
					toDisable[i].SetActive(false);
				}
			}
		}
	}
}
