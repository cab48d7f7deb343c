/*
 * Shows the pause menu for one player controller and hides it again. ShowPauseMenu records which
 * player opened the menu and chooses which buttons appear. Show pauses input and remembers the
 * current UI selection, and Hide resumes input and restores that selection. HidePauseMenu ignores
 * requests from other players, and Update closes the menu on the cancel action only while no
 * sub-menu is open. The attribute allows the singleton to be found in the scene or loaded from the
 * given resources path.
 */
using HawkNetworking;
using Prompts;
using Rewired;
using UnityEngine;

[UnitySingleton(new UnitySingletonAttribute.Type[]
                {
	                UnitySingletonAttribute.Type.ExistsInScene
	                , UnitySingletonAttribute.Type.LoadedFromResources
                }, true, "Prefabs/UI/PauseMenu-Canvas", false, true)]
public class UIPauseMenuCanvas:UICanvas
{
	[SerializeField]
	private GameObject respawnButton;
	[SerializeField]
	private GameObject exitButton;
	[SerializeField]
	private GameObject dropOutButton;
	[SerializeField]
	private GameObject mapButton;
	[SerializeField]
	private GameObject multiplayerMenuButton;
	[SerializeField]
	private GameObject returnToLobbyButton;
	// The player who opened the menu. Only HidePauseMenu clears it, so sub-menus opened after Hide
	// still act for that player.
	private PlayerController playerController;
	private GameObject previousSelected;
	// Rewired action name that Update polls to close the menu.
	private static string Rewired_CancelActionName = "UICancel";
#region Unity Event Functions
	protected override void Awake()
	{
		base.Awake();
		canvasGroup = GetComponent<CanvasGroup>();
		// The menu starts hidden; with no saved selection, Hide only resumes input.
		Hide();
	}
	public void ShowPauseMenu(PlayerController playerController = null)
	{
		this.playerController = playerController;
		if(UnitySingleton<UIPromptsCanvas>.Instance)
			UnitySingleton<UIPromptsCanvas>.Instance.ConfirmKeyboardInput();
		ArcadeMode mode = ArcadeMode.None;
		// The arcade mode is read only on the server; other peers keep None, so they never see
		// return-to-lobby.
		if(HawkNetworkManager.DefaultInstance.IsServer())
		{
			ArcadeInstance arcadeInstance = UnitySingleton<ArcadeInstance>.Instance;
			if(arcadeInstance)
			{
				ArcadeLobbyInfoInstance arcadeLobbyInfoInstance = arcadeInstance
					.GetLobbyInstance();
				if(arcadeLobbyInfoInstance)
					mode = arcadeLobbyInfoInstance.GetArcadeMode();
			}
		}
		if(returnToLobbyButton)
			returnToLobbyButton.gameObject.SetActive(mode == ArcadeMode.Game);
		if(playerController)
		{
			// Local player id 0 gets exit, except during an arcade game, and no drop-out. Every
			// other local player gets drop-out instead of exit.
			if(playerController.GetLocalPlayerid() == 0)
			{
				if(exitButton)
					exitButton.SetActive(mode != ArcadeMode.Game);
				if(dropOutButton)
					dropOutButton.SetActive(false);
			}
			else
			{
				if(exitButton)
					exitButton.SetActive(false);
				if(dropOutButton)
					dropOutButton.SetActive(true);
			}
			if(mapButton)
			{
				// The map button needs a WobblyMap instance, and also an enabled interactor when
				// the player has one.
				bool bMapDisabled = !UnitySingleton<WobblyMap>.Instance;
				PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
				if(interactor)
					bMapDisabled |= !interactor.IsInteractorEnabled();
				mapButton.SetActive(!bMapDisabled);
			}
			if(respawnButton)
				respawnButton.SetActive(playerController.IsAllowedToRespawn()
				                        && playerController.IsAllowedToRespawnLocal());
			bool bOfflineMode = HawkNetworkManager.DefaultInstance.IsOffline();
			if(multiplayerMenuButton)
				multiplayerMenuButton.SetActive(!bOfflineMode);
		}
		Show();
	}
	public void HidePauseMenu(PlayerController playerController = null)
	{
		// A second player cannot close a menu another player owns. A null argument is also ignored
		// once an owner is set.
		if(this.playerController != playerController && this.playerController != null)
			return;
		this.playerController = null;
		// Closing the menu also closes every sub-menu and prompt it may have opened.
		UnitySingleton<UIOptionsCanvas>.Instance?.Hide(this);
		UnitySingleton<UIControlsCanvas>.Instance?.Hide();
		UnitySingleton<UIMultiplayerMenuCanvas>.Instance?.Hide(this);
		UnitySingleton<UIPromptsCanvas>.Instance?.HideGenericPrompt();
		UnitySingleton<UIPromptsCanvas>.Instance?.HideRespawnPrompt();
		Hide();
	}
	public void TogglePauseMenu(PlayerController playerController = null)
	{
		// IsShowingPauseMenu counts sub-menus, so toggling while a sub-menu is open closes
		// everything instead of opening a second menu.
		if(IsShowingPauseMenu())
			HidePauseMenu(playerController);
		else
			ShowPauseMenu(playerController);
	}
	public override void Show()
	{
		base.Show();
		PauseInput();
		// The selection is saved on show and restored on hide, so focus returns to where it was
		// before pausing.
		previousSelected = GetSelected();
	}
	public override void Hide()
	{
		base.Hide();
		ResumeInput();
		if(previousSelected)
		{
			SetSelected(previousSelected);
			previousSelected = null;
		}
	}
#endregion
#region Button Clicked Functions
	public void OnResumeButtonClicked()
	{
		Hide();
	}
	public void OnControlsButtonClicked()
	{
		Hide();
		if(playerController)
			UnitySingleton<UIControlsCanvas>.Instance?.Show(playerController);
	}
	public void OnRespawnButtonClicked()
	{
		Hide();
		if(!playerController)
			return;
		RespawnSystem respawnSystem = playerController.GetRespawnSystem();
		// When the respawn system reports that it handled the respawn, the client request is
		// skipped.
		if(respawnSystem && respawnSystem.HandleRespawning(playerController, true))
			return;
		playerController.ClientRequestRespawn();
	}
	public void OnMultiplayerMenuButtonClicked()
	{
		UnitySingleton<UIMultiplayerMenuCanvas>.Instance?.Show(this);
	}
	public void OnMapButtonClicked()
	{
		if(playerController)
		{
			PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
			if(playerBasedUI)
			{
				UIPlayerBasedMapCanvas mapCanvas = playerBasedUI.GetMapCanvas();
				if(mapCanvas)
					mapCanvas.Show();
			}
		}
		Hide();
	}
	public void OnOptionsButtonClicked()
	{
		UnitySingleton<UIOptionsCanvas>.Instance?.Show(this);
	}
	public void OnExitToMainMenuButtonClicked()
	{
		// Saves before disconnecting and loading the main menu.
		SaveGameManager.Instance.SaveAll();
		WobblyNetworkManager.Instance?.Disconnect();
		UnitySingleton<GameInstance>.Instance?.Load(LoadScene.MainMenu);
	}
	public void OnDropoutButtonClicked()
	{
		Hide();
		if(playerController)
			UnitySingleton<LocalPlayerManager>.Instance
			                                  .ClientRequestLocalPlayerDropout(playerController);
	}
	public void OnArcadeReturnToLobbyClicked()
	{
		// Unlike ShowPauseMenu, the mode is read here without a server check.
		ArcadeMode mode = ArcadeMode.None;
		ArcadeInstance arcadeInstance = UnitySingleton<ArcadeInstance>.Instance;
		if(arcadeInstance)
		{
			ArcadeLobbyInfoInstance arcadeLobbyInfoInstance = arcadeInstance.GetLobbyInstance();
			if(arcadeLobbyInfoInstance)
				mode = arcadeLobbyInfoInstance.GetArcadeMode();
		}
		if(mode == ArcadeMode.Game && UnitySingleton<GameInstance>.Instance)
			UnitySingleton<GameInstance>.Instance.Load(LoadScene.Arcade_Lobby);
	}
#endregion
	private void Update()
	{
		bool bIsShowing = IsShowing();
		bool bSubMenuIsOpened = IsShowingSubPauseMenu();
		// The cancel action is ignored while a sub-menu is open, so that press goes to the
		// sub-menu instead of closing the menu behind it.
		if(bIsShowing && !bSubMenuIsOpened)
		{
			if(playerController)
			{
				PlayerControllerInputManager playerInputManager = playerController
					.GetPlayerControllerInputManager();
				if(playerInputManager
				   && playerInputManager.GetRewiredPlayer().GetButtonDown(Rewired_CancelActionName))
					HidePauseMenu(playerController);
			}
		}
	}
	public bool IsShowingPauseMenu()
	{
		return IsShowing() | IsShowingSubPauseMenu();
	}
	public bool IsShowingSubPauseMenu()
	{
		// Non-short-circuit ORs query every canvas in turn; the result is true if any one of them
		// is showing.
		bool isShowing = false;
		isShowing |= UnitySingleton<UIOptionsCanvas>.Instance.IsShowing();
		isShowing |= UnitySingleton<UIControlsCanvas>.Instance.IsShowing();
		isShowing |= UnitySingleton<UIMultiplayerMenuCanvas>.Instance.IsShowing();
		isShowing |= UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric();
		isShowing |= UnitySingleton<UIPromptsCanvas>.Instance.IsShowingRespawnPrompt();
		return isShowing;
	}
}
