/*
 * Singleton in-game multiplayer menu that lists connected players in a fixed row of buttons. It
 * lets the host toggle friends-only visibility, opens the invite overlay and opens a per-player
 * menu. Show(UIElement) hides the caller and remembers it, so any later Hide re-shows it. The
 * buttons are refreshed on each show and whenever GameInstance assigns or unassigns a player
 * controller. Show calls PauseInput and Hide calls ResumeInput.
 */
using System.Collections.Generic;
using HawkNetworking;
using DalbeRo.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[UnitySingleton(UnitySingletonAttribute.Type.Prefab, true, "Prefabs/UI/MultiplayerMenu-Canvas")]
public class UIMultiplayerMenuCanvas : UICanvas
{
	[SerializeField]
	private UIMultiplayerMenuPlayerButton[] playerButtons;

	[SerializeField]
	private Button backButton;

	[SerializeField]
	private UIButtonCheckbox friendsOnlyButton;

	[SerializeField]
	private Button inviteButton;

	[SerializeField]
	private Transform friendsOnlyTransform;

	[SerializeField]
	private UIMultiplayerMenuPlayerMenu playerMenu;

	/// <summary>
	/// Element hidden by Show(UIElement) and shown again by Hide. It stays set after hiding, so
	/// each later Hide re-shows it.
	/// </summary>
	private UIElement previousShowing;

	protected override void Awake()
	{
		base.Awake();
		if (backButton)
		{
			((UnityEvent)backButton.onClick).AddListener((UnityAction)OnBackButtonClicked);
		}
		if (friendsOnlyButton)
		{
			friendsOnlyButton.onCheckboxUpdated += OnFriendsOnlyUpdated;
		}
		if (inviteButton)
		{
			((UnityEvent)inviteButton.onClick).AddListener((UnityAction)OnInviteButtonClicked);
		}
		if (playerButtons != null)
		{
			foreach (UIMultiplayerMenuPlayerButton uIMultiplayerMenuPlayerButton in playerButtons)
			{
				if (uIMultiplayerMenuPlayerButton)
				{
					uIMultiplayerMenuPlayerButton.onPlayerButtonClicked += OnPlayerButtonClicked;
				}
			}
		}
		if (playerMenu)
		{
			playerMenu.ForceHide();
		}
		// Starts hidden, like the player menu above.
		ForceHide();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		GameInstance.onAssignedPlayerController += OnPlayerControllerChanged;
		GameInstance.onUnassignedPlayerController += OnPlayerControllerChanged;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		GameInstance.onAssignedPlayerController -= OnPlayerControllerChanged;
		GameInstance.onUnassignedPlayerController -= OnPlayerControllerChanged;
	}

	private void OnPlayerControllerChanged(PlayerController playerController)
	{
		UpdateButtons();
	}

	private void UpdateButtons()
	{
		if (playerButtons == null)
		{
			return;
		}
		List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		// Buttons beyond the player count are cleared with null, then visibility is capped by the
		// server's maxPlayers. With 4 buttons, 2 players and maxPlayers 3, buttons 0-1 are filled,
		// 2-3 cleared, 0-2 active and 3 inactive.
		int filledCount = playerButtons.Length >= playerControllers.Count ? playerControllers.Count : playerButtons.Length;
		int i;
		for (i = 0; i < filledCount; i++)
		{
			PlayerController playerController = playerControllers[i];
			UIMultiplayerMenuPlayerButton playerButton = playerButtons[i];
			if (playerButton && playerController)
			{
				playerButton.Set(playerController);
			}
		}
		for (; i < playerButtons.Length; i++)
		{
			UIMultiplayerMenuPlayerButton playerButton = playerButtons[i];
			if (playerButton)
			{
				playerButton.Set(null);
			}
		}
		int maxPlayers = HawkNetworkManager.DefaultInstance.GetServerInformation().maxPlayers;
		int visibleCount = playerButtons.Length <= maxPlayers ? playerButtons.Length : maxPlayers;
		for (int j = 0; j < visibleCount; j++)
		{
			if (playerButtons[j])
			{
				playerButtons[j].gameObject.SetActive(true);
			}
		}
		for (int k = visibleCount; k < playerButtons.Length; k++)
		{
			if (playerButtons[k])
			{
				playerButtons[k].gameObject.SetActive(false);
			}
		}
	}

	public void Show(UIElement previousShowing)
	{
		this.previousShowing = previousShowing;
		if (previousShowing)
		{
			previousShowing.Hide();
		}
		UpdateButtons();
		// The friends-only row is shown only when this instance is the server; its checkbox is
		// first loaded from the saved options.
		bool bServer = HawkNetworkManager.DefaultInstance.IsServer();
		if (friendsOnlyButton)
		{
			SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
			if (optionsData != null)
			{
				friendsOnlyButton.SetChecked(optionsData.bOnlyFriends);
			}
		}
		if (friendsOnlyTransform)
		{
			friendsOnlyTransform.gameObject.SetActive(bServer);
		}
		Show();
	}

	public void Hide(UIElement previousShowing)
	{
		Hide();
	}

	public override void Show()
	{
		base.Show();
		PauseInput();
	}

	/// <summary>
	/// Order: input resumes, the player menu closes, then the remembered element is shown again.
	/// </summary>
	public override void Hide()
	{
		base.Hide();
		ResumeInput();
		if (playerMenu)
		{
			playerMenu.Hide();
		}
		if (previousShowing)
		{
			previousShowing.Show();
		}
	}

	private void OnBackButtonClicked()
	{
		Hide();
	}

	/// <summary>
	/// Writes the choice to the saved options and applies it to the network session's public type;
	/// without options data, neither happens.
	/// </summary>
	private void OnFriendsOnlyUpdated(bool bFriendsOnly)
	{
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		if (optionsData != null)
		{
			optionsData.bOnlyFriends = bFriendsOnly;
			HawkNetworkManager.DefaultInstance.SetPublicType(bFriendsOnly ? HawkPublicType.FriendsOnly : HawkPublicType.Public);
		}
	}

	private void OnInviteButtonClicked()
	{
		HawkNetworkManager.DefaultInstance.InviteOverlay();
	}

	/// <summary>
	/// The player menu opens only for a controller that has a network object and a player
	/// character.
	/// </summary>
	private void OnPlayerButtonClicked(PlayerController playerController)
	{
		if (playerController && playerController.networkObject != null && playerMenu && playerController.GetPlayerCharacter())
		{
			SetFirstSelected();
			playerMenu.Show(playerController);
		}
	}
}
