/*
 * Persistent, auto-created singleton canvas that owns the prompts and is the entry point other
 * code uses to show, hide or query them. Each Show and Hide method forwards to its serialized
 * prompt and does nothing when that reference is unassigned, and most IsShowing queries return
 * false in that case. The canvas itself is shown or hidden by activating its GameObject.
 * SetInteractable gates input on all the prompts at once through the canvas's CanvasGroup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.Persistent, UnitySingletonAttribute.Type.AutoCreate }, false, "Prefabs/UI/Prompts-Canvas", false, true)]
public class UIPromptsCanvas : UnitySingleton<UIPromptsCanvas>, IUICanvas
{
	[SerializeField] private UINetworkJoining networkJoiningUI;
	[SerializeField] private UIGenericPrompt genericPrompt;
	[SerializeField] private UIEarlyAccessPrompt earlyAccessPrompt;
	[SerializeField] private UIRespawnPrompt respawnPrompt;
	[SerializeField] private UILoadingSaveData loadingSaveDataPrompt;
	[SerializeField] private UIKeyboardPrompt keyboardPrompt;
	[SerializeField] private UISignInPrompt signInPrompt;

	protected CanvasGroup canvasGroup;

	// Starts with the joining overlay and the generic, early-access, respawn, loading and keyboard
	// prompts closed, whatever state the prefab was saved in.
	protected override void Awake()
	{
		base.Awake();

		HideJoiningUI();
		HideGenericPrompt();
		HideEarlyAccessPrompt();
		HideRespawnPrompt();
		HideLoadingSaveDataPrompt();
		HideKeyboard();
	}

	public bool IsShowingEarlyAccessPrompt()
	{
		if (earlyAccessPrompt == null)
		{
			return false;
		}

		return earlyAccessPrompt.IsShowing();
	}

	public void ShowSignInPrompt()
	{
		if (signInPrompt)
		{
			signInPrompt.Show();
		}
	}

	public void HideSignInPrompt()
	{
		if (signInPrompt)
		{
			signInPrompt.Hide();
		}
	}

	public void ShowJoiningUI()
	{
		if (networkJoiningUI)
		{
			networkJoiningUI.Show();
		}
	}

	public void HideJoiningUI()
	{
		if (networkJoiningUI)
		{
			networkJoiningUI.Hide();
		}
	}

	public void ShowRespawnPrompt(params RespawnButtonAction[] buttonActions)
	{
		if (respawnPrompt)
		{
			respawnPrompt.ShowRespawnPrompt(buttonActions);
		}
	}

	public void HideRespawnPrompt()
	{
		if (respawnPrompt)
		{
			respawnPrompt.HidePrompt();
		}
	}

	public void ShowGenericPrompt(string title, string description, params PromptButtonAction[] buttonAction)
	{
		// The joining overlay is closed first so that the prompt is not shown alongside it.
		HideJoiningUI();

		if (genericPrompt)
		{
			genericPrompt.ShowPrompt(title, description, buttonAction);
		}
	}

	public void HideGenericPrompt()
	{
		if (genericPrompt)
		{
			genericPrompt.HidePrompt();
		}
	}

	// The given element, and the flag on hide, are passed straight through to the early-access
	// prompt.
	public void ShowEarlyAccessPrompt(UIElement previousShowing)
	{
		if (earlyAccessPrompt)
		{
			earlyAccessPrompt.ShowEarlyAccess(previousShowing);
		}
	}

	public void HideEarlyAccessPrompt(bool bShowPrevious = true)
	{
		if (earlyAccessPrompt)
		{
			earlyAccessPrompt.HideEarlyAccess(bShowPrevious);
		}
	}

	public void ShowLoadingSaveDataPrompt()
	{
		if (loadingSaveDataPrompt)
		{
			loadingSaveDataPrompt.Show();
		}
	}

	public void HideLoadingSaveDataPrompt()
	{
		if (loadingSaveDataPrompt)
		{
			loadingSaveDataPrompt.Hide();
		}
	}

	// The defaults match UIKeyboardPrompt.ShowKeyboard: no practical length limit and no starting
	// text.
	public void ShowKeyboard(UIKeyboardPrompt.OnKeyboardCompleted onKeyboardCompleted, int characterLimit = int.MaxValue, string defaultText = null)
	{
		if (keyboardPrompt)
		{
			keyboardPrompt.ShowKeyboard(onKeyboardCompleted, characterLimit, defaultText);
		}
	}

	public void HideKeyboard()
	{
		if (keyboardPrompt)
		{
			keyboardPrompt.HideKeyboard();
		}
	}

	public void ConfirmKeyboardInput()
	{
		if (keyboardPrompt)
		{
			keyboardPrompt.ConfirmKeyboardInput();
		}
	}

    public void Hide()
    {
        if (IsShowing())
        {
			this.gameObject.SetActive(false);
		}
    }

    public void Show()
    {
        if (!IsShowing())
		{
			this.gameObject.SetActive(true);
		}
    }

    // Uses activeSelf, so the canvas reads as showing even while a parent object is inactive.
    public bool IsShowing()
    {
        return this.gameObject.activeSelf;
    }

	// Fetches the required canvasGroup on first use.
	public void SetInteractable(bool bInteractable)
	{
		if (!canvasGroup)
		{
			canvasGroup = GetComponent<CanvasGroup>();
		}

		if (canvasGroup)
		{
			canvasGroup.interactable = bInteractable;
		}
	}

    public void Toggle()
    {
        if (IsShowing())
        {
			Hide();
		}
        else
        {
			Show();
		}
    }

	public bool IsShowingGeneric()
	{
		if (!genericPrompt)
		{
			return false;
		}

		return genericPrompt.IsShowing();

	}

	public bool IsShowingRespawnPrompt()
	{
		if (!respawnPrompt)
		{
			return false;
		}

		return respawnPrompt.IsShowing();
	}

	public bool IsShowingLoadingSaveDataPrompt()
	{
		return loadingSaveDataPrompt.IsShowing();
	}

	public bool IsShowingSignInPrompt()
	{
		if (signInPrompt)
		{
			return signInPrompt.IsShowing();
		}

		return false;
	}
}
