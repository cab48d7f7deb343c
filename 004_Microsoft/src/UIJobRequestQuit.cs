/*
 * Yes/no confirmation panel that keeps two callbacks from its last Show. While open it shows the
 * cursor and disables gameplay input. Either button hides the panel and then invokes its own
 * callback with this element's player controller.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIJobRequestQuit : UIPlayerBasedElement
{
	[SerializeField]
	private Button yesButton;

	[SerializeField]
	private Button noButton;

	private Action<PlayerController> onYesClicked;

	private Action<PlayerController> onNoClicked;

	protected override void Awake()
	{
		base.Awake();
		if (yesButton)
		{
			yesButton.onClick.AddListener(OnYesButtonClicked);
		}
		if (noButton)
		{
			noButton.onClick.AddListener(OnNoButtonClicked);
		}
	}

	/// <summary>
	/// Each call replaces both callbacks. Either may be null, because they are invoked with ?.
	/// </summary>
	public void Show(Action<PlayerController> onYesClicked, Action<PlayerController> onNoClicked)
	{
		this.onYesClicked = onYesClicked;
		this.onNoClicked = onNoClicked;
		Show();
	}

	public override void Show()
	{
		base.Show();
		SetCursorVisible(bVisible: true);
		SetGameplayInputEnabled(bEnabled: false);
	}

	public override void Hide()
	{
		base.Hide();
		SetCursorVisible(bVisible: false);
		SetGameplayInputEnabled(bEnabled: true);
	}

	private void OnYesButtonClicked()
	{
		// Hiding first means the callback runs with the cursor hidden and gameplay input
		// re-enabled.
		Hide();
		if (yesButton)
		{
			// Clears the button's selected look, so it doesn't stay highlighted after the panel
			// closes.
			yesButton.OnDeselect(new BaseEventData(EventSystem.current));
		}
		onYesClicked?.Invoke(GetPlayerController());
	}

	private void OnNoButtonClicked()
	{
		Hide();
		if (noButton)
		{
			noButton.OnDeselect(new BaseEventData(EventSystem.current));
		}
		onNoClicked?.Invoke(GetPlayerController());
	}
}
