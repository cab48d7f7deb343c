/*
 * Root main-menu canvas that hands itself to every UIMainMenuElement beneath it and exposes the
 * inner menu and the menu camera those elements need.
 */
using UnityEngine;

public class UIMainMenuCanvas : UICanvas
{
	[SerializeField]
	private UIMainMenu uIMainMenu;

	[SerializeField]
	private MainMenuCamera mainMenuCamera;

	protected override void Awake()
	{
		base.Awake();
		SetupMainmenuUIElements();
		canvasGroup = GetComponent<CanvasGroup>();
		Cursor.visible = true;
		ShowMainMenu();
	}

	private void SetupMainmenuUIElements()
	{
		// Passing true includes inactive children, so elements that are enabled later still get
		// the canvas reference.
		UIMainMenuElement[] uIMainMenuElements = GetComponentsInChildren<UIMainMenuElement>(true);
		foreach (UIMainMenuElement uIMainMenuElement in uIMainMenuElements)
		{
			uIMainMenuElement.AssignMainMenuUI(this);
		}
	}

	public override void Hide()
	{
		base.Hide();
	}

	public void ShowMainMenu()
	{
		// Both menu toggles are no-ops when the menu reference is unassigned.
		if (uIMainMenu)
		{
			uIMainMenu.Show();
		}
	}

	public void HideMainMenu()
	{
		if (uIMainMenu)
		{
			uIMainMenu.Hide();
		}
	}

	public UIMainMenu GetUIMainMenu()
	{
		return uIMainMenu;
	}

	public MainMenuCamera GetMainMenuCamera()
	{
		return mainMenuCamera;
	}
}
