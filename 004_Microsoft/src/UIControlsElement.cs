/*
 * Shows a controls diagram matching the controller a player last used. ControllerUIEntryData ties
 * joystick hardware maps to an addressable prefab, which it instantiates under a parent on Show
 * and destroys and releases on Hide. UIControlsElement clears every diagram and then picks one.
 * Keyboard or mouse gets the keyboard diagram, and a joystick gets the entry matching its hardware
 * GUID or the platform default map. Anything else gets the default gamepad diagram.
 */
using Rewired;
using Rewired.Data.Mapping;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

[Serializable]
public class ControllerUIEntry
{
	[SerializeField]
	private string name;

	[SerializeField]
	private ControllerUIEntryData entryData;

	public bool IsUsingControls(Controller controller)
	{
		return entryData.IsUsingControls(controller);
	}

	public bool IsUsingControls(Guid hardwareTypeGuid)
	{
		return entryData.IsUsingControls(hardwareTypeGuid);
	}

	public void Show(Transform parent)
	{
		entryData.Show(parent);
	}

	public void Hide()
	{
		entryData.Hide();
	}

	public ControllerUIEntryData GetEntryData()
	{
		return entryData;
	}
	
}

[Serializable]
public class ControllerUIEntryData
{
	[SerializeField]
	private HardwareJoystickMap[] joystick;

	[SerializeField]
	private AssetReference controlsUIPrefab;

	private GameObject controlsUIInstance;

	/// <summary>
	/// Records the latest request, so a Hide that arrives while the prefab is still loading is
	/// honoured once loading completes.
	/// </summary>
	private bool bShowing;

	private bool bSpawningIn;

	public bool IsUsingControls(Controller controller)
	{
		if (controller == null)
			return false;

		return IsUsingControls(controller.hardwareTypeGuid);
	}

	public bool IsUsingControls(Guid hardwareTypeGuid)
	{
		if (joystick == null)
			return false;

		// Null maps are skipped, and one map with a matching Guid is enough.
		if(Array.Find(joystick, x => x && x.Guid == hardwareTypeGuid) != null) {
			return true;
		}
		return false;
	}

	public void Show(Transform parent) {
		bShowing = true;

		// Nothing is spawned if an instance exists, one is already loading, or the prefab
		// reference has no valid key; bShowing is still set.
		if (!controlsUIInstance && !bSpawningIn && controlsUIPrefab.RuntimeKeyIsValid()) {
			bSpawningIn = true;
			Addressables.InstantiateAsync(controlsUIPrefab, parent).Completed += (asyncOperationHandle) => {
				bSpawningIn = false;

				// A failed or empty result leaves controlsUIInstance unset, so a later Show can
				// try again.
				if (asyncOperationHandle.Status == AsyncOperationStatus.Succeeded && asyncOperationHandle.Result) {
					controlsUIInstance = asyncOperationHandle.Result;
					controlsUIInstance.SetActive(true);

					// If we no longer are trying to show this, destroy it
					if (!bShowing) {
						DestroyControlsInstance();
					}
				}
			};
		}
	}

	public void Hide() {
		bShowing = false;

		DestroyControlsInstance();
	}

	/// <summary>
	/// The field is nulled after release, so calling Hide again, or on an entry that was never
	/// shown, does nothing.
	/// </summary>
	private void DestroyControlsInstance() {
		if (controlsUIInstance) {
			controlsUIInstance.SetActive(false);
			AddressablesHelper.DestroyRelease(controlsUIInstance);

			controlsUIInstance = null;
		}
	}
}

public class UIControlsElement : UIElement {
	[SerializeField]
	private Transform content;

	[SerializeField]
	private ControllerUIEntry[] controls;

	[SerializeField]
	private ControllerUIEntryData keyboardControls;

	[SerializeField]
	private ControllerUIEntryData defaultGamepadControls;

	[SerializeField]
	private ControllerUIEntryData nativePlayStation4Controls;

	[SerializeField]
	private ControllerUIEntryData nativePlayStation5Controls;

	[SerializeField]
	private Button okButton;

	[SerializeField]
	private Button remapButton;

	private UIControlsCanvas controlsCanvas;

	protected override void Awake()
    {
		base.Awake();

		HideAllControls();

		okButton.onClick.AddListener(OnOkButtonClicked);
		remapButton.onClick.AddListener(OnRemapButtonClicked);
	}

	private void OnRemapButtonClicked()
	{
		Hide();

		if(controlsCanvas)
		{
			controlsCanvas.ShowRemapUI();
		}
	}

	private void OnOkButtonClicked()
	{
		Hide();

		if(controlsCanvas)
		{
			controlsCanvas.Hide();
		}
	}

	private void OnDestroy() {
		HideAllControls();
	}

	private void HideAllControls() {
		keyboardControls.Hide();
		defaultGamepadControls.Hide();
		nativePlayStation4Controls.Hide();
		nativePlayStation5Controls.Hide();

		if (controls != null) {
			foreach (var control in controls) {
				control.Hide();
			}
		}
	}

	public void Show(PlayerController playerController) {
		Show();

		HideAllControls();

		ShowControls(playerController);
	}

	private void ShowControls(PlayerController playerController) {
		// If the input manager, the Rewired player or the last active controller is missing, no
		// diagram is shown.
		var inputManager = playerController.GetPlayerControllerInputManager();
		if (inputManager) {
			var rewiredPlayer = inputManager.GetRewiredPlayer();
			if (rewiredPlayer != null) {
				var usingController = rewiredPlayer.controllers.GetLastActiveController();
				if (usingController != null) {
					switch (usingController.type) {
						case ControllerType.Keyboard:
						case ControllerType.Mouse:
							// Keyboard input is platform irrelevant
							keyboardControls.Show(content);
							break;
						case ControllerType.Joystick: {
							// See if we are using a known controller
							var controlsUIEntryData = GetControllerUIEntry(usingController.hardwareTypeGuid);

							// Check for platform defaults if we don't find anything
							if (controlsUIEntryData == null) {
								// An unknown joystick falls back to the entry that lists the
								// platform's default hardware map, if any entry does.
								var joystickMap = InputGlyphs.GetDefaultPlatformJoystickHardwareMap();
								if (joystickMap) {
									controlsUIEntryData = GetControllerUIEntry(joystickMap.Guid);
								}
							}
							if (controlsUIEntryData != null) {
								controlsUIEntryData.Show(content);
							} else {
								// No platform specific input, use default gamepad controls
								defaultGamepadControls.Show(content);
							}
						} break;
						default:
							// Unknown controller, use default gamepad controls
							defaultGamepadControls.Show(content);
							break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first entry in array order that lists the GUID; null entries are skipped.
	/// </summary>
	private ControllerUIEntryData GetControllerUIEntry(Guid hardwareGUID) {
		foreach (var control in controls) {
			if(control != null) {
				if (control.IsUsingControls(hardwareGUID)) {
					return control.GetEntryData();
				}
			}
		}
		return null;
	}

	public override void Show()
    {
        base.Show();
    }

    /// <summary>
    /// The previous element argument is ignored; this only hides the panel.
    /// </summary>
    public void Hide(UIElement previousElement)
    {
        Hide();
    }

    public override void Hide()
    {
        base.Hide();
    }

	/// <summary>
	/// UIControlsCanvas.Awake calls this. Without it, the OK and remap buttons only hide this
	/// panel.
	/// </summary>
	public void Set(UIControlsCanvas controlsCanvas)
	{
		this.controlsCanvas = controlsCanvas;
	}
}
