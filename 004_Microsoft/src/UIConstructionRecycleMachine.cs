/*
 * Drives one player's progress display and input prompts for a machine: a slider, a button prompt
 * whose sprite is the input glyph for an action, and a spinner prompt that swaps between a mouse
 * version and a gamepad version. Awake hides every prompt. The Show methods store an action name
 * and turn a prompt on, and the Hide methods turn it off. Update refreshes both prompts every
 * frame, so glyphs and the mouse or gamepad variant follow the player's active controller type.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIConstructionRecycleMachine : UIPlayerBasedCanvas
{
	[SerializeField]
	private Slider progressSlider;

	[SerializeField]
	private Image buttonImage;

	[SerializeField]
	private GameObject buttonGameObject;

	[SerializeField]
	private GameObject mouseSpinnerPrompt;

	[SerializeField]
	private GameObject gamepadSpinnerPrompt;

	[SerializeField]
	private Image gamepadSpinnerImage;

	/// <summary>
	/// Kept after HideButtonPrompt, but only read while the button image is active in the
	/// hierarchy.
	/// </summary>
	private string buttonActionName;

	private string spinnerActionName;

	/// <summary>
	/// Spinner visibility is tracked by this flag rather than by GameObject state, so Update leaves
	/// both spinner objects alone while it is false.
	/// </summary>
	private bool bSpinnerActive;

	protected override void Awake()
	{
		base.Awake();
		if (buttonGameObject)
		{
			buttonGameObject.SetActive(false);
		}
		if (mouseSpinnerPrompt)
		{
			mouseSpinnerPrompt.SetActive(false);
		}
		if (gamepadSpinnerPrompt)
		{
			gamepadSpinnerPrompt.SetActive(false);
		}
	}

	public void SetProgressValue(float value)
	{
		if (progressSlider)
		{
			progressSlider.value = value;
		}
	}

	public void ShowButtonPrompt(string actionName)
	{
		buttonActionName = actionName;
		if (buttonGameObject)
		{
			buttonGameObject.SetActive(true);
			// Sets the glyph right away instead of waiting for the next Update.
			UpdateButtonPrompt();
		}
	}

	public void HideButtonPrompt()
	{
		if (buttonGameObject)
		{
			buttonGameObject.SetActive(false);
		}
	}

	public void ShowSpinnerPrompt(string actionName)
	{
		spinnerActionName = actionName;
		bSpinnerActive = true;
		UpdateControllerSpinnerPrompt();
	}

	public void HideSpinnerPrompt()
	{
		bSpinnerActive = false;
		if (mouseSpinnerPrompt)
		{
			mouseSpinnerPrompt.SetActive(false);
		}
		if (gamepadSpinnerPrompt)
		{
			gamepadSpinnerPrompt.SetActive(false);
		}
	}

	private void Update()
	{
		UpdateButtonPrompt();
		UpdateControllerSpinnerPrompt();
	}

	private void UpdateButtonPrompt()
	{
		if (buttonImage && buttonImage.gameObject.activeInHierarchy && !string.IsNullOrEmpty(buttonActionName))
		{
			buttonImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), buttonActionName);
		}
	}

	private void UpdateControllerSpinnerPrompt()
	{
		if (!bSpinnerActive)
		{
			return;
		}
		ControllerType activeControllerType = GetActiveControllerType();
		// Joystick and Custom controllers get the gamepad spinner with its glyph; every other
		// controller type gets the mouse spinner.
		if (activeControllerType == ControllerType.Joystick || activeControllerType == ControllerType.Custom)
		{
			if (mouseSpinnerPrompt)
			{
				mouseSpinnerPrompt.SetActive(false);
			}
			if (gamepadSpinnerPrompt)
			{
				gamepadSpinnerPrompt.SetActive(true);
			}
			if (gamepadSpinnerImage && gamepadSpinnerImage.gameObject.activeInHierarchy && !string.IsNullOrEmpty(spinnerActionName))
			{
				gamepadSpinnerImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), spinnerActionName);
			}
		}
		else
		{
			if (mouseSpinnerPrompt)
			{
				mouseSpinnerPrompt.SetActive(true);
			}
			if (gamepadSpinnerPrompt)
			{
				gamepadSpinnerPrompt.SetActive(false);
			}
		}
	}

	public bool IsShowingButtonPrompt()
	{
		// False if any parent is inactive, even after ShowButtonPrompt.
		return buttonGameObject && buttonGameObject.activeInHierarchy;
	}

	public bool IsShowingSpinnerPrompt()
	{
		// Stays true between ShowSpinnerPrompt and HideSpinnerPrompt even when neither spinner
		// object is assigned.
		return bSpinnerActive;
	}
}
