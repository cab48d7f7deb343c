/*
 * Links a changing-room seat to the ClothesShop in its parents: a local player who sits down
 * starts shopping, and one who leaves has the try-on discarded and the session ended.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class ClothesShopChangingRoom : ActionEnterExitInteract
{
	private ClothesShop clothesShop;
	private Vector3 cameraOffset;

	protected void Awake()
	{
		this.clothesShop = GetComponentInParent<ClothesShop>();

		Rigidbody rigidbody = GetComponent<Rigidbody>();
		if (rigidbody)
		{
			rigidbody.isKinematic = true;
		}
		
		if (!this.clothesShop) {
			Debug.LogError($"{nameof(ClothesShopChangingRoom)} requires there to be a {nameof(ClothesShop)} as the parent of {this.gameObject.name}", this.gameObject);
		}

		this.onDriverChanged += this.OnDriverChanged;

		// Cache camera offset for positioning and rotating
		if (this.GetCameraFocus() && this.GetDriversSeat())
		{
			// Caches the offset from the seat to the camera focus once, here in Awake, and the
			// shop rotates it to orbit the camera. It stays zero if either the seat or the focus
			// is missing.
			this.cameraOffset = this.GetCameraFocus().transform.position - this.GetDriversSeat().transform.position;
		}
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (previousDriver != null && previousDriver.IsLocal())
		{
			this.clothesShop?.Discard(previousDriver, this);
		}

		if (currentDriver != null && currentDriver.IsLocal())
		{
			this.clothesShop?.StartShopping(currentDriver, this);
		}
	}

	public Vector3 GetCameraOffset()
	{
		return this.cameraOffset;
	}
}
