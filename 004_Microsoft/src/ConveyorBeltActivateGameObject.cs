/*
 * Shows one set of objects while the sibling conveyor belt runs and another while it is stopped.
 * It syncs to the belt's state in Awake, then follows its change event. Null array entries are
 * skipped.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(ConveyorBeltPlatform))]
public class ConveyorBeltActivateGameObject : MonoBehaviour
{
	[SerializeField]
	private GameObject[] onGameObjects;

	[SerializeField]
	private GameObject[] offGameObjects;

	private void Awake()
	{
		ConveyorBeltPlatform conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
		// Applies the current state first, because the event only fires on later changes.
		OnConveyorBeltOnChanged(conveyorBeltPlatform.IsOn());
		conveyorBeltPlatform.onConveyorBeltOnChanged += OnConveyorBeltOnChanged;
	}

	private void OnConveyorBeltOnChanged(bool bOn)
	{
		if (bOn)
		{
			for (int i = 0; i < onGameObjects.Length; i++)
			{
				if (onGameObjects[i])
				{
					onGameObjects[i].SetActive(true);
				}
			}
			for (int j = 0; j < offGameObjects.Length; j++)
			{
				if (offGameObjects[j])
				{
					offGameObjects[j].SetActive(false);
				}
			}
			return;
		}
		// Belt off: the on set is hidden and the off set shown.
		for (int k = 0; k < onGameObjects.Length; k++)
		{
			if (onGameObjects[k])
			{
				onGameObjects[k].SetActive(false);
			}
		}
		for (int l = 0; l < offGameObjects.Length; l++)
		{
			if (offGameObjects[l])
			{
				offGameObjects[l].SetActive(true);
			}
		}
	}
}
