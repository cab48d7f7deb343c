/*
 * Activates a list of objects at night and deactivates them by day while this component is
 * enabled. It applies the current state first and then subscribes to the cycle's callbacks.
 */
using UnityEngine;
public class EnableAtNight : MonoBehaviour
{
	[SerializeField]
	private GameObject[] gameObjects;
	private DayNightCycle dayNightCycle;
	/// <summary>
	/// Last state applied. It starts false, so a first OnDay leaves the objects as they are, and
	/// repeated calls for the same state do nothing.
	/// </summary>
	private bool bEnabledComponents;

	private void OnEnable()
	{
		dayNightCycle = DayNightCycle.Instance;
		if (dayNightCycle)
		{
			if (dayNightCycle.IsDayFast())
			{
				OnDay();
			}
			else
			{
				OnNight();
			}
			dayNightCycle.onDay.AddCallback(OnDay);
			dayNightCycle.onNight.AddCallback(OnNight);
		}
	}

	private void OnDisable()
	{
		if (dayNightCycle)
		{
			dayNightCycle.onDay.RemoveCallback(OnDay);
			dayNightCycle.onNight.RemoveCallback(OnNight);
		}
	}

	void OnDay()
	{
		DisableComponents();
	}

	void OnNight()
	{
		EnableComponents();
	}

	void EnableComponents()
	{
		if (bEnabledComponents)
			return;
		bEnabledComponents = true;

		for (int i = 0; i < gameObjects.Length; i++)
		{
			if (gameObjects[i])
			{
				gameObjects[i].SetActive(true);
			}
		}
	}

	void DisableComponents()
	{
		if (!bEnabledComponents)
			return;
		bEnabledComponents = false;

		for (int i = 0; i < gameObjects.Length; i++)
		{
			if (gameObjects[i])
			{
				gameObjects[i].SetActive(false);
			}
		}
	}
}
