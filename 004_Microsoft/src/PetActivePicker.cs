/*
 * Opens the pet slot picker when a local player enters the attached interaction. Choosing a slot
 * makes it that player's active pet and then requests the exit; cancelling only requests the exit.
 * Remote players, and players without a UI or prompt canvas, get no picker.
 */
using UnityEngine;
using UnityEngine.Localization.Settings;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class PetActivePicker : MonoBehaviour
{
	private ActionEnterExitInteract actionInteract;

	private void Awake()
	{
		actionInteract = GetComponent<ActionEnterExitInteract>();
		if (actionInteract)
		{
			actionInteract.onPlayerEntered += OnPlayerEntered;
			actionInteract.onPlayerExited += OnPlayerExited;
		}
	}

	private void OnPlayerEntered(PlayerController playerController)
	{
		// Only the local player's own UI should open, so remote players entering are ignored.
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}
		PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
		if (!playerBasedUI)
		{
			return;
		}
		UIPlayerBasedPromptCanvas uIPromptCanvas = playerBasedUI.GetUIPromptCanvas();
		if (uIPromptCanvas)
		{
			UIPlayerBasedPromptPetSlotPicker petSlotPicker = uIPromptCanvas.GetPetSlotPicker();
			if (petSlotPicker)
			{
				petSlotPicker.ShowPetSlotPicker(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PetSlotPicker_SelectYourActivePet"), OnSlotButtonClicked, OnCancelButtonClicked);
			}
		}
	}

	private void OnSlotButtonClicked(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui)
	{
		// The player is read back from the picker UI rather than stored, so the callbacks keep no
		// state of their own.
		PlayerController playerController = ui.GetPlayerController();
		if (playerController)
		{
			PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
			if (playerControllerPet)
			{
				playerControllerPet.SetActivePet(slotIndex);
			}
		}
		if (actionInteract)
		{
			actionInteract.RequestExit(ui.GetPlayerController());
		}
	}

	private void OnCancelButtonClicked(UIPlayerBasedPromptPetSlotPicker ui)
	{
		if (actionInteract)
		{
			actionInteract.RequestExit(ui.GetPlayerController());
		}
	}

	private void OnPlayerExited(PlayerController playerController)
	{
	}
}
