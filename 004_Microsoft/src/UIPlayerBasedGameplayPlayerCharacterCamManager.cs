/*
 * Keeps one character cam overlay per remote player character, keyed by character, for the player
 * controller this canvas belongs to. It follows GameInstance's assign and unassign events, and
 * AssignPlayerController replays assignment for characters that already exist. OnDestroy
 * unsubscribes and runs the unassign path on each character to tear down the overlays. Each
 * overlay's active state follows its character's onPlayerCamUIAllowedChanged event.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class UIPlayerBasedGameplayPlayerCharacterCamManager : UIPlayerBasedCanvas {

	private Dictionary<PlayerCharacter, UIPlayerBasedGameplayPlayerCharacterCam> playerCamUI = new Dictionary<PlayerCharacter, UIPlayerBasedGameplayPlayerCharacterCam>();

	protected override void Start() {
		base.Start();
		GameInstance.onAssignedPlayerCharacter += OnAssignedPlayerCharacter;
		GameInstance.onUnassignedPlayerCharacter += OnUnassignedPlayerCharacter;
	}

	private void OnDestroy() {
		GameInstance.onAssignedPlayerCharacter -= OnAssignedPlayerCharacter;
		GameInstance.onUnassignedPlayerCharacter -= OnUnassignedPlayerCharacter;
		if(UnitySingleton<GameInstance>.InstanceExists) {
			UnitySingleton<GameInstance>.Instance.IteratePlayerCharacters(delegate (PlayerCharacter x) {
				OnUnassignedPlayerCharacter(x);
			});
		}
	}

	public override void AssignPlayerController(PlayerController playerController) {
		base.AssignPlayerController(playerController);
		UnitySingleton<GameInstance>.Instance.IteratePlayerCharacters(delegate (PlayerCharacter x) {
			OnAssignedPlayerCharacter(x);
		});
	}

	private void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter) {
		playerCharacter.onPlayerCamUIAllowedChanged += OnPlayerCamUIAllowedChanged;
		// No overlay is made for a character already in the dictionary, for the character of this
		// canvas's own controller, or for one with no networkObject; the allowed-changed
		// subscription above is added in all of these cases.
		if(!playerCamUI.ContainsKey(playerCharacter) && playerCharacter.GetPlayerController() != GetPlayerController() && playerCharacter.networkObject != null) {
			UIPlayerBasedGameplayPlayerCharacterCam playerCharacterCam = UIPlayerBasedGameplayPlayerCharacterCam.CreateInstance(this, playerCharacter);
			if(playerCharacterCam) {
				// The overlay starts inactive if cam UI is not allowed for that character.
				playerCharacterCam.gameObject.SetActive(playerCharacter.IsPlayerCamUIAllowed());
				playerCamUI.Add(playerCharacter, playerCharacterCam);
			}
		}
	}

	private void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter) {
		playerCharacter.onPlayerCamUIAllowedChanged -= OnPlayerCamUIAllowedChanged;
		UIPlayerBasedGameplayPlayerCharacterCam playerCharacterCam;
		// The entry is removed before Destroy, which Unity defers to the end of the frame.
		if(playerCamUI.TryGetValue(playerCharacter, out playerCharacterCam)) {
			playerCamUI.Remove(playerCharacter);
			Destroy(playerCharacterCam.gameObject);
		}
	}

	private void OnPlayerCamUIAllowedChanged(PlayerCharacter character, bool bIsPlayerCamUIAllowed) {
		UIPlayerBasedGameplayPlayerCharacterCam playerCharacterCam;
		if(playerCamUI.TryGetValue(character, out playerCharacterCam)) {
			// The bool check skips entries whose overlay object has already been destroyed
			// elsewhere.
			if(playerCharacterCam) {
				playerCharacterCam.gameObject.SetActive(bIsPlayerCamUIAllowed);
			}
		}
	}
	
	/// <summary>
	/// Returns null for characters that have no overlay, including this controller's own character.
	/// </summary>
	public UIPlayerBasedGameplayPlayerCharacterCam GetCharacterCam(PlayerCharacter playerCharacter) {
		if(playerCamUI.TryGetValue(playerCharacter, out UIPlayerBasedGameplayPlayerCharacterCam characterCam)) {
			return characterCam;
		}
		return null;
	}
}
