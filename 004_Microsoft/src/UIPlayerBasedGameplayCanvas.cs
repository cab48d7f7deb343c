/*
 * Groups the gameplay sub-canvases of one player's UI and forwards show, hide and world-icon calls
 * to them, skipping any that are not assigned. Awake sets the starting state: the generic, house,
 * shop and game canvases are forced visible, and the wardrobe, telephone and spectate canvases are
 * forced hidden. The getters hand sub-canvases to other code, which then drives them directly.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGameplayCanvas : UIPlayerBasedCanvas {

	[SerializeField]
	private UIPlayerBasedGameplayGenericCanvas genericCanvas;

	/// <summary>
	/// Receives the show, hide and toggle calls for the character cam overlays.
	/// </summary>
	[SerializeField]
	private UIPlayerBasedGameplayPlayerCharacterCamManager characterCamManager;

	[SerializeField]
	private UIPlayerBasedGameplayWardrobeCanvas wardrobeCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayShopCanvas shopCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayTelephoneCanvas telephoneCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayHouseCanvas houseCanvas;
	
	[SerializeField]
	private UIPlayerBasedGameplayWorldIconCanvas worldIconCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayGameCanvas gameCanvas;

	[SerializeField]
	private UIPlayerBasedGameplaySpectateCanvas spectateCanvas;

	/// <summary>
	/// Never shown or hidden here; it is only exposed through GetExternalCanvas.
	/// </summary>
	[SerializeField]
	private UIPlayerBasedCanvas externalCanvas;

	protected override void Awake() {
		base.Awake();
		// The ?. operator tests only for a null reference, so it skips unassigned fields; the bool
		// tests used for worldIconCanvas also treat destroyed objects as missing.
		genericCanvas?.ForceShow();
		houseCanvas?.ForceShow();
		shopCanvas?.ForceShow();
		gameCanvas?.ForceShow();
		wardrobeCanvas?.ForceHide();
		telephoneCanvas?.ForceHide();
		spectateCanvas?.ForceHide();
	}

	public void ShowPlayerCharacterCam() {
		characterCamManager?.Show();
	}

	public void HidePlayerCharacterCam() {
		characterCamManager?.Hide();

	}

	public void TogglePlayerCharacterCam() {
		characterCamManager?.Toggle();
	}

	public void ShowWardrobe(Wardrobe wardrobe) {
		wardrobeCanvas?.Show(wardrobe);
	}

	public void HideWardrobe() {
		wardrobeCanvas?.Hide();
	}

	public void ShowTelephone(TelephoneBoxVehicleDisplay vehicleDisplay) {
		telephoneCanvas?.Show(vehicleDisplay);
	}

	public void HideTelephone() {
		telephoneCanvas?.Hide();
	}

	/// <summary>
	/// Both world-icon calls do nothing when no world icon canvas is assigned, so icons passed in
	/// meanwhile are dropped.
	/// </summary>
	public void AddWorldIcon(WorldIcon worldIcon) {
		if(worldIconCanvas) {
			worldIconCanvas.AddWorldIcon(worldIcon);
		}
	}

	public void RemoveWorldIcon(WorldIcon worldIcon) {
		if(worldIconCanvas) {
			worldIconCanvas.RemoveWorldIcon(worldIcon);
		}
	}

	public UIPlayerBasedCanvas GetExternalCanvas() {
		return externalCanvas;
	}

	public UIPlayerBasedGameplaySpectateCanvas GetSpectateCanvas() {
		return spectateCanvas;
	}

	public UIPlayerBasedGameplayGenericCanvas GetGenericCanvas() {
		return genericCanvas;
	}

	public UIPlayerBasedGameplayShopCanvas GetShopCanvas() {
		return shopCanvas;
	}

	public UIPlayerBasedGameplayHouseCanvas GetHouseCanvas() {
		return houseCanvas;
	}

	public UIPlayerBasedGameplayGameCanvas GetGameCanvas() {
		return gameCanvas;
	}

}
