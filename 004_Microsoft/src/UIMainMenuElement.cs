/*
 * Base for main-menu UI elements that receive their owning canvas from UIMainMenuCanvas;
 * GetMainMenuCamera returns null until that assignment happens.
 */
using UnityEngine;

public class UIMainMenuElement : UIElement
{
	private UIMainMenuCanvas mainMenuCanvas;

	public void AssignMainMenuUI(UIMainMenuCanvas mainMenuCanvas)
	{
		this.mainMenuCanvas = mainMenuCanvas;
	}

	public UIMainMenuCanvas GetUIMainMenuCanvas()
	{
		return mainMenuCanvas;
	}

	public MainMenuCamera GetMainMenuCamera()
	{
		MainMenuCamera result = null;
		if (mainMenuCanvas)
		{
			result = mainMenuCanvas.GetMainMenuCamera();
		}
		return result;
	}
}
