/*
 * Shows the icon sprite of an assigned ClothingAssetReference on an Image and passes that
 * reference to onClothingButtonClicked when the button is pressed. Assign unloads the previous
 * reference's icon before loading the new one, and OnDestroy unloads the current one, so each Load
 * is paired with an Unload that uses the same IconLoaded callback.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIClothingIcon : MonoBehaviour {

	public System.Action<ClothingAssetReference> onClothingButtonClicked;

	[SerializeField]
	private Button button;

	[SerializeField]
	private Image image;

	private ClothingAssetReference clothingPiecePrefab;

	private void Start() {
		if(button) {
			button.onClick.AddListener(OnButtonClicked);
		}
	}

	private void OnDestroy() {
		if(clothingPiecePrefab != null) {
			clothingPiecePrefab.clothingIcon.Unload(IconLoaded);
		}
	}

	public void Assign(ClothingAssetReference clothingPiecePrefab) {
		if(this.clothingPiecePrefab != null) {
			this.clothingPiecePrefab.clothingIcon.Unload(IconLoaded);
		}

		this.clothingPiecePrefab = clothingPiecePrefab;

		if(clothingPiecePrefab != null) {
			clothingPiecePrefab.clothingIcon.Load(IconLoaded);
		}
	}

	private void IconLoaded(Sprite sprite) {
		image.sprite = sprite;
		// A Sprite converts to bool, so the image is hidden when the loaded sprite is null.
		image.enabled = image.sprite;
	}

	private void OnButtonClicked() {
		onClothingButtonClicked?.Invoke(clothingPiecePrefab);
	}

}
