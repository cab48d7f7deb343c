/*
 * A join prompt bound to one Rewired player. Its text is the localized string with action names
 * replaced by that player's input glyphs, and it is rebuilt whenever the last active controller
 * changes.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class UIConstantLocalPlayerJoin : UIElement {
	[SerializeField]
	private TextMeshProUGUI text;

	[SerializeField]
	private LocalizedString textLocalized;

	private Rewired.Player player;

	public void Show(Rewired.Player player) {
		// Repeat calls while the prompt is showing are ignored, so the bound player is not
		// replaced.
		if (IsShowing())
			return;

		base.Show();

		this.player = player;

		UpdateGlyth();
	}

	protected override void OnLastActiveControllerChanged(Controller controller) {
		base.OnLastActiveControllerChanged(controller);

		UpdateGlyth();
	}

	private void UpdateGlyth() {
		if (player == null)
			return;

		if (text) {
			text.text = InputGlyphs.ReplaceActionTextWithGlypths(textLocalized.GetLocalizedString(), player, out TMP_SpriteAsset spriteAsset);
			text.spriteAsset = spriteAsset;
		}
	}
}
