using UnityEngine;

public class UIPlayerBasedRainbowBoardCanvas : UIPlayerBasedCanvas
{
	/* Variables */

	[SerializeField] private UIPlayerBasedRainbowBoardInGame inGameUI = null;

	/* Functions */

	protected override void Awake()
	{
		base.Awake();

		// Forced hidden at start so the in-game UI does not show until ShowInGameUI is called.
		inGameUI?.ForceHide();
	}

	public void ShowInGameUI()
	{
		inGameUI?.Show();
	}

	public void HideInGameUI()
	{
		inGameUI?.Hide();
	}

	public UIPlayerBasedRainbowBoardInGame GetUIRainbowBoardInGame()
	{
		return inGameUI;
	}
}
