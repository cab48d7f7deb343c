using TMPro;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the pause-menu player list, showing one player's portrait and name and following
/// changes to them.
/// </summary>
public class UIPauseMenuPlayerData : UIElement
{
	/* Variables */

	[SerializeField] private RawImage playerIconImage    = null;
	[SerializeField] private TextMeshProUGUI playerNameText = null;

	private PlayerController playerController = null;

	/* Functions */

	public void SetPlayer(PlayerController playerController)
	{
		// Unhook the previous player first so its name and spawn events no longer write into this
		// row.
		if(this.playerController)
		{
			UnassignPlayer(this.playerController);
		}

		this.playerController = playerController;
		AssignPlayer(playerController);
	}

	private void AssignPlayer(PlayerController playerController)
	{
		if(playerController)
		{
			// Pushes the current name right away, since the event only reports later changes.
			OnPlayerNameUpdated(playerController, playerController.GetPlayerName());
			playerController.onPlayerNameUpdated += OnPlayerNameUpdated;
			// A player that has already spawned gets its portrait now, because onPlayerSpawned
			// will not fire again for it.
			if(playerController.GetPlayerCharacter())
			{
				OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
			}
			playerController.onPlayerSpawned += OnPlayerSpawned;
		}
	}

	private void UnassignPlayer(PlayerController playerController)
	{
		if(playerController)
		{
			playerController.onPlayerNameUpdated -= OnPlayerNameUpdated;
			playerController.onPlayerSpawned -= OnPlayerSpawned;
		}
	}

	private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
	{
		if(playerCharacter)
		{
			PlayerRenderTextureCamera renderCamera = playerCharacter.GetPlayerRenderTextureCamera();
			if(renderCamera && playerIconImage)
			{
				playerIconImage.texture = renderCamera.GetRenderTexture();
			}
		}
	}

	private void OnPlayerNameUpdated(PlayerController playerController, string playerName)
	{
		if(playerNameText)
		{
			playerNameText.text = playerName;
		}
	}

	/// <summary>
	/// Unhooks on destroy so the controller does not keep calling into a destroyed row.
	/// </summary>
	private void OnDestroy()
	{
		if(playerController)
		{
			UnassignPlayer(playerController);
		}
	}

	public PlayerController GetPlayerController()
	{
		return playerController;
	}
}
