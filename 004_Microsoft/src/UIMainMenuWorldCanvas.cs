/*
 * World section of the main menu, laid out like the arcade canvas but starting WobblyIsland with
 * the Game network filter. Its only-friends toggle flips the shared saved option and redraws the
 * tick or cross sprite, and Show redraws the sprite each time the canvas is displayed. Every play
 * path first runs a save-slot selection flow and acts in its callback.
 */
using DalbeRo.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIMainMenuWorldCanvas : UICanvas
{
	[SerializeField]
	private Button onlyFriendsButton;

	[SerializeField]
	private Image onlyFriendsImage;

	[SerializeField]
	private Sprite onlyFriendsSprite_Ticked;

	[SerializeField]
	private Sprite onlyFriendsSprite_Crossed;

	protected override void Awake()
	{
		base.Awake();
		if (onlyFriendsButton)
		{
			((UnityEvent)onlyFriendsButton.onClick).AddListener((UnityAction)OnOnlyFriendsButtonClicked);
		}
	}

	private void OnOnlyFriendsButtonClicked()
	{
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		if (optionsData != null)
		{
			optionsData.bOnlyFriends = !optionsData.bOnlyFriends;
			OnOnlyFriendsCheckboxUpdated();
		}
	}

	private void OnOnlyFriendsCheckboxUpdated()
	{
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		if (optionsData != null && onlyFriendsImage)
		{
			if (optionsData.bOnlyFriends)
			{
				onlyFriendsImage.sprite = onlyFriendsSprite_Ticked;
			}
			else
			{
				onlyFriendsImage.sprite = onlyFriendsSprite_Crossed;
			}
		}
	}

	public override void Show()
	{
		base.Show();
		OnOnlyFriendsCheckboxUpdated();
	}

	/// <summary>
	/// Tutorial uses the plain slot flow and passes an extra true to Play, whereas solo, host and
	/// search use the HostOwnIfTutorial variant.
	/// </summary>
	public void OnTutorialButtonClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem(delegate
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.WobblyIsland, WobblyNetworkFilter.Game, true);
			}
		});
	}

	/// <summary>
	/// Solo and host differ only in the first Play argument: false here and true for host.
	/// </summary>
	public void OnSoloButtonClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(delegate
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.WobblyIsland, WobblyNetworkFilter.Game);
			}
		});
	}

	/// <summary>
	/// Looks up the camera in the scene on each click; nothing happens if no camera exists.
	/// </summary>
	public void OnBackButtonClicked()
	{
		MainMenuCamera mainMenuCamera = Object.FindObjectOfType<MainMenuCamera>();
		if (mainMenuCamera)
		{
			mainMenuCamera.GoToMain();
		}
	}

	public void OnHostButtonClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(delegate
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.WobblyIsland, WobblyNetworkFilter.Game);
			}
		});
	}

	/// <summary>
	/// Once a slot is chosen, opens the lobby browser with this canvas and the Game filter.
	/// </summary>
	public void OnSearchGamesClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(delegate
		{
			LobbySelectCanvas lobbySelectCanvas = Object.FindObjectOfType<LobbySelectCanvas>(true);
			if (lobbySelectCanvas)
			{
				lobbySelectCanvas.Show(this, WobblyNetworkFilter.Game);
			}
		});
	}
}
