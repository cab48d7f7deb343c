/*
 * Shows and hides groups of GameObjects to match the selection state reported by the required
 * UIButtonStateCallback. On each state change, a shared set is cleared first. SetState then
 * activates the group for the new state and deactivates the other four. The set records objects
 * already turned on in this pass, so an object listed under several states stays active if any of
 * its lists matches, whatever order the SetShow calls run in.
 */
using System.Collections.Generic;
using UnityEngine;
[DisallowMultipleComponent]
[RequireComponent(typeof(UIButtonStateCallback))]
public class UIButtonInteraction : MonoBehaviour
{
	[SerializeField] private GameObject[] showWhenHighlighted;
	[SerializeField] private GameObject[] showWhenDisabled;
	[SerializeField] private GameObject[] showWhenPressed;
	[SerializeField] private GameObject[] showWhenNormal;
	[SerializeField] private GameObject[] showWhenSelected;

	/// <summary>
	/// Static, so every instance shares it; only OnStateCallbackChanged clears it, and SetState
	/// itself does not.
	/// </summary>
	private static HashSet<GameObject> tempActiveObjects = new HashSet<GameObject>();

	private void Awake()
	{
		GetComponent<UIButtonStateCallback>().stateCallback += OnStateCallbackChanged;
	}

	/// <summary>
	/// bInstant is not used here; overriding classes still receive it.
	/// </summary>
	protected virtual void OnStateCallbackChanged(UISelectionState state, bool bInstant)
	{
		tempActiveObjects.Clear();
		SetState(state);
	}

	/// <summary>
	/// Example: for Normal, an object listed under both Normal and Pressed is activated and added
	/// to the set, so the later false call for Pressed skips it. A value outside the five cases
	/// changes nothing.
	/// </summary>
	public void SetState(UISelectionState state)
	{
		switch (state)
		{
			case UISelectionState.Disabled:
				SetShow(showWhenNormal, false);
				SetShow(showWhenDisabled, true);
				SetShow(showWhenPressed, false);
				SetShow(showWhenSelected, false);
				SetShow(showWhenHighlighted, false);
				break;
			case UISelectionState.Highlighted:
				SetShow(showWhenNormal, false);
				SetShow(showWhenDisabled, false);
				SetShow(showWhenPressed, false);
				SetShow(showWhenSelected, false);
				SetShow(showWhenHighlighted, true);
				break;
			case UISelectionState.Normal:
				SetShow(showWhenNormal, true);
				SetShow(showWhenDisabled, false);
				SetShow(showWhenPressed, false);
				SetShow(showWhenSelected, false);
				SetShow(showWhenHighlighted, false);
				break;
			case UISelectionState.Pressed:
				SetShow(showWhenNormal, false);
				SetShow(showWhenDisabled, false);
				SetShow(showWhenPressed, true);
				SetShow(showWhenSelected, false);
				SetShow(showWhenHighlighted, false);
				break;
			case UISelectionState.Selected:
				SetShow(showWhenNormal, false);
				SetShow(showWhenDisabled, false);
				SetShow(showWhenPressed, false);
				SetShow(showWhenSelected, true);
				SetShow(showWhenHighlighted, false);
				break;
		}
	}

	/// <summary>
	/// Skips a null array, destroyed entries and objects already activated in this pass.
	/// </summary>
	private void SetShow(GameObject[] gameObjects, bool bShow)
	{
		if (gameObjects != null)
		{
			foreach (var gameObject in gameObjects)
			{
				if (gameObject && !tempActiveObjects.Contains(gameObject))
				{
					gameObject.SetActive(bShow);
                    if (bShow)
                    {
                        tempActiveObjects.Add(gameObject);
                    }
				}
			}
		}
	}
}
