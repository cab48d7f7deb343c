/*
 * Arcade section of the main menu. Its buttons hand off to the save-slot selection flow, then
 * start an arcade lobby or open the lobby browser. The only-friends toggle flips a flag in the
 * shared saved options and redraws its tick or cross sprite. Show redraws the sprite again, so a
 * change made elsewhere appears when the canvas opens.
 */
using DalbeRo.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIMainMenuArcadeCanvas : UICanvas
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

	/// <summary>
	/// Without loaded options data the click does nothing, not even a redraw.
	/// </summary>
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
	/// Solo and host differ only in the first Play argument, which is false here and true in
	/// OnHostButtonClicked. Both load Arcade_Lobby with the Arcade network filter once a save slot
	/// is picked.
	/// </summary>
	public void OnSoloButtonClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem(delegate
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
			}
		});
	}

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
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem(delegate
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
			}
		});
	}

	/// <summary>
	/// Uses the HostOwnIfTutorial slot flow, then passes this canvas and the Arcade filter to the
	/// lobby browser.
	/// </summary>
	public void OnSearchGamesClicked()
	{
		UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(delegate
		{
			LobbySelectCanvas lobbySelectCanvas = Object.FindObjectOfType<LobbySelectCanvas>(true);
			if (lobbySelectCanvas)
			{
				lobbySelectCanvas.Show(this, WobblyNetworkFilter.Arcade);
			}
		});
	}
}
