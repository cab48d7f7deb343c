/*
 * Respawn variant of the generic prompt: its buttons carry a sprite instead of a label, and its
 * title and description come from localized strings.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RespawnButtonAction : PromptButtonAction
{
	protected Sprite sprite;

	/// <summary>
	/// The label is empty; the button is told apart by its sprite, which InitalizeButton applies
	/// after the base setup.
	/// </summary>
	public RespawnButtonAction(Sprite sprite, System.Action onClicked) : base("", onClicked)
	{
		this.sprite = sprite;
	}

	public override void InitalizeButton(GameObject gameObject, UnityEngine.UI.Button button)
	{
		base.InitalizeButton(gameObject, button);

		UIRespawnButton respawnButton = gameObject.GetComponent<UIRespawnButton>();
		if (respawnButton)
		{
			respawnButton.SetBackgroundSprite(sprite);
		}
	}
}

public class UIRespawnPrompt : UIGenericPrompt
{
	[Header("Respawn")]
	[SerializeField] private LocalizedString respawnTitleLocalized;
	[SerializeField] private LocalizedString respawnDescriptionLocalized;

	public void ShowRespawnPrompt(params RespawnButtonAction[] buttonActions)
	{
		// Resolved on each show, so the current locale is used.
		string title = respawnTitleLocalized.GetLocalizedString();
		string description = respawnDescriptionLocalized.GetLocalizedString();
		ShowPrompt(title, description, buttonActions);
	}
}
