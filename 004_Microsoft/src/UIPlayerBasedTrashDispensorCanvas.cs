using UnityEngine;

[DisallowMultipleComponent]
public class UIPlayerBasedTrashDispensorCanvas : UIPlayerBasedCanvas
{
	/* Variables */

	[SerializeField] private UIPlayerBasedTrashDispensorRoundStartPrompt roundStartPrompt = null;

	/* Functions */

	protected override void Awake()
	{
		base.Awake();

		// Forced hidden at start so the prompt only shows when a round starts.
		roundStartPrompt?.ForceHide();
	}

	public void ShowRoundStartPrompt(string promptText)
	{
		roundStartPrompt?.Show(promptText);
	}

	public void HideRoundStartPrompt()
	{
		roundStartPrompt?.Hide();
	}
}
