/*
 * Runs a clothes shop where local players try on catalog pieces, watch themselves through a
 * rotating preview camera, and then pay for or discard what they picked. Each shopping player gets
 * a CharacterClothingTryOn record in controllerTryingOn. StartShopping creates the record and
 * StopShopping removes it. The record holds the render texture, the camera, the rotation
 * coroutine, the UI and the chosen catalog index for each slot. TryOn writes those indices,
 * GetOverallPrice prices them, and Buy charges that price before ApplyAndAddToWardrobe commits the
 * clothes; Discard restores the saved clothes instead. Both paths end in StopShopping, which tears
 * the session down and asks the changing room to release the player.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Metadata;

[DisallowMultipleComponent]
public class ClothesShop : StaticObject
{
	private const int RenderTexture_Width = 720;
	private const int RenderTexture_Height = 1280;
	private const int RenderTexture_Depth = 24;
	
	[SerializeField]
	private ShopClothesCatalog catalog;
	
	[SerializeField]
	private AssetReference clothingUIPrefab;

	/// <summary>
	/// Holds one entry per local player who is shopping here. Methods called for a controller that
	/// has no entry do nothing or return defaults.
	/// </summary>
	private Dictionary<PlayerController, CharacterClothingTryOn> controllerTryingOn = new Dictionary<PlayerController, CharacterClothingTryOn>();

	/// <summary>
	/// Frees the render texture and UI of every player still tracked when the shop goes away;
	/// Release frees the GPU memory before Destroy removes the texture object.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (this.controllerTryingOn.Count > 0)
		{
			foreach (KeyValuePair<PlayerController, CharacterClothingTryOn> keyValuePair in this.controllerTryingOn)
			{
				if (keyValuePair.Value.playerRenderTexture)
				{
					keyValuePair.Value.playerRenderTexture.Release();
					Object.Destroy(keyValuePair.Value.playerRenderTexture);
				}

				if (keyValuePair.Value.ui)
				{
					keyValuePair.Value.ui.Hide(this);
					AddressablesHelper.DestroyRelease(keyValuePair.Value.ui.gameObject);
				}
			}
		}
	}

	/// <summary>
	/// Only local players get a session, so each client builds cameras and UI just for itself.
	/// Dictionary.Add throws if the controller is already tracked, so StopShopping must run between
	/// two sessions of the same player.
	/// </summary>
	public void StartShopping(PlayerController playerController, ClothesShopChangingRoom changingRoom)
	{
		if (playerController == null || !playerController.IsLocal())
		{
			return;
		}
		
		// Start a cached instance
		CharacterClothingTryOn characterClothingTryOn = new CharacterClothingTryOn();
		characterClothingTryOn.changingRoom = changingRoom;
		// The coroutine starts before the camera exists. It skips positioning while tryOn.camera
		// is unset, so without a CameraFocus it only eases the rotation value.
		characterClothingTryOn.cameraRotationCoroutine = this.StartCoroutine(this.RotateCoroutine(characterClothingTryOn));

		// Setup render texture and shopping camera for this player
		CameraFocus cameraFocus = changingRoom.GetCameraFocus();
		// Without a camera focus, no texture or camera is made and GetPlayerRenderTexture returns
		// null for this player.
		if (cameraFocus)
		{
			cameraFocus.SetUsingCharacterCutoff(false);
			
			// The try-on camera renders into this 720x1280 portrait texture, which has a 24-bit
			// depth buffer, and the UI shows it.
			characterClothingTryOn.playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);

			GameObject shoppingCameraObject = new GameObject("CameraObject");
			shoppingCameraObject.transform.parent = cameraFocus.transform;
			shoppingCameraObject.transform.localPosition = Vector3.zero;
			shoppingCameraObject.transform.localRotation = Quaternion.identity;

			WobblyOnlyShowCharacterCamera wobblyOnlyShowCharacterCamera = shoppingCameraObject.AddComponent<WobblyOnlyShowCharacterCamera>();
			characterClothingTryOn.camera = wobblyOnlyShowCharacterCamera;

			Camera wobbleCamera = wobblyOnlyShowCharacterCamera.GetCamera();
			if (wobbleCamera)
			{
				wobbleCamera.targetTexture = characterClothingTryOn.playerRenderTexture;
				wobbleCamera.clearFlags = CameraClearFlags.SolidColor;
			}

			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				wobblyOnlyShowCharacterCamera.Assign(playerCharacter.GetPlayerCharacterCustomize());
			}
		}
		
		// Keep track of the player
		this.controllerTryingOn.Add(playerController, characterClothingTryOn);

		// Display UI
		PlayerControllerUI controllerUi = playerController.GetPlayerControllerUI();
		if (controllerUi)
		{
			// The UI loads asynchronously, so by the time this callback runs the shop may be
			// destroyed, the player may have stopped shopping, or a UI may already exist. In each
			// of these cases the new instance is released instead of kept; !this uses Unity's
			// destroyed-object check.
			controllerUi.CreateUIOnGameplayCanvas(clothingUIPrefab, x =>
			{
				if (!this || !this.controllerTryingOn.ContainsKey(playerController))
				{
					AddressablesHelper.DestroyRelease(x.gameObject); // Maybe we went away before we got this
					return;
				}
				
				CharacterClothingTryOn clothingTryOn;
				if (this.controllerTryingOn.TryGetValue(playerController, out clothingTryOn))
				{
					// We already have a UI
					if (clothingTryOn.ui)
					{
						AddressablesHelper.DestroyRelease(x.gameObject);
						return;
					}

					UIPlayerBasedShopClothesCanvas canvas = x.GetComponent<UIPlayerBasedShopClothesCanvas>();
					if (canvas)
					{
						canvas.Show(this);
					}

					clothingTryOn.ui = canvas;
				}
			});
		}
	}

	/// <summary>
	/// Destroys the camera, the texture, the coroutine and the UI that StartShopping built, then
	/// drops the entry. For an untracked controller only Remove runs, and it finds nothing to
	/// remove.
	/// </summary>
	public void StopShopping(PlayerController playerController, ClothesShopChangingRoom changingRoom = null)
	{
		if (playerController == null || !playerController.IsLocal())
		{
			return;
		}
		
		// Stop cached instance
		CharacterClothingTryOn cachedTryOn;
		if (this.controllerTryingOn.TryGetValue(playerController, out cachedTryOn))
		{
			// Remove camera and render texture
			if (cachedTryOn.camera)
			{
				Object.Destroy(cachedTryOn.camera.gameObject);
			}

			if (cachedTryOn.playerRenderTexture)
			{
				cachedTryOn.playerRenderTexture.Release();
				Object.Destroy(cachedTryOn.playerRenderTexture);
			}

			if (cachedTryOn.cameraRotationCoroutine != null)
			{
				this.StopCoroutine(cachedTryOn.cameraRotationCoroutine);
			}
			
			// Remove UI
			if (cachedTryOn.ui)
			{
				cachedTryOn.ui.Hide(this);
				AddressablesHelper.DestroyRelease(cachedTryOn.ui.gameObject);
			}

			// The exit request waits one frame and runs on the NetworkCoroutine instance, not on
			// this component. The closure has captured cachedTryOn, so it still reaches the room
			// after the entry is removed below. If the exit makes the room call Discard and so
			// StopShopping again, the entry is gone and nothing is torn down twice. If no instance
			// exists, no exit is requested.
			if (NetworkCoroutine.InstanceExists)
			{
				// Wait a frame
				NetworkCoroutine.Instance.StartCoroutine(SingleFrameExit());
				IEnumerator SingleFrameExit()
				{
					yield return null;

					if (cachedTryOn.changingRoom)
					{
						cachedTryOn.changingRoom.RequestExit(playerController);
					}
				}
			}
		}

		// Stop tracking
		this.controllerTryingOn.Remove(playerController);
	}

	/// <summary>
	/// Returns null both for untracked players and for sessions started without a camera focus, so
	/// callers must handle null.
	/// </summary>
	public Texture GetPlayerRenderTexture(PlayerController playerController)
	{
		CharacterClothingTryOn clothingTryOn;
		if (this.controllerTryingOn.TryGetValue(playerController, out clothingTryOn))
		{
			return clothingTryOn.playerRenderTexture;
		}

		return null;
	}

	/// <summary>
	/// Buy charges the combined price and commits the clothes, or it shows the not-enough-money
	/// prompt. Example: with 50 money and a price of 30, 50 - 30 = 20 passes; with 20 money it
	/// fails; a price of 0 passes even with negative money.
	/// </summary>
	public void Buy(PlayerController playerController)
	{
		if (!playerController)
		{
			return;
		}

		PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
		if (employment)
		{
			int localMoney = employment.GetLocalMoney();
			int overallPrice = this.GetOverallPrice(playerController);
			
			if (localMoney - overallPrice >= 0 || overallPrice == 0)
			{
				employment.UpdateMoney(-overallPrice);

				this.ApplyAndAddToWardrobe(playerController);
			}
			else
			{
				playerController.GetPlayerBasedUI().GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
			}
		}
	}
	
	/// <summary>
	/// Unlocks every worn slot, including pieces already owned, so that GetItemPrice later returns
	/// 0 for them. It then sends the full clothes data through ClientUpdateClothes. StopShopping
	/// runs whenever playerController is set, even if the character is missing.
	/// </summary>
	public void ApplyAndAddToWardrobe(PlayerController playerController)
	{
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
					if (playerControllerUnlocker)
					{
						playerControllerUnlocker.UnlockClothing(this, characterCustomize.GetClothingHat());
						playerControllerUnlocker.UnlockClothing(this, characterCustomize.GetClothingTop());
						playerControllerUnlocker.UnlockClothing(this, characterCustomize.GetClothingBottom());
						playerControllerUnlocker.UnlockClothing(this, characterCustomize.GetClothingOutfit());
					}

					playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
				}
			}

			this.StopShopping(playerController);
		}
	}

	/// <summary>
	/// Reverts one slot. Setting its index to -1 drops it from GetOverallPrice, and the slot goes
	/// back to the piece in the saved CurrentClothes. Nothing happens unless the player is tracked
	/// and has saved data.
	/// </summary>
	public void Discard(ClothingSelectionType selectionType, PlayerController playerController)
	{
		if (!playerController)
		{
			return;
		}
		
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			CharacterClothingTryOn clothingTryOn;
			if (playerCharacter && this.controllerTryingOn.TryGetValue(playerController, out clothingTryOn))
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					SavePlayerPersistentData playerPersistentData = playerController.GetPlayerPersistentData();
					if (playerPersistentData != null)
					{
						switch (selectionType)
						{
							case ClothingSelectionType.Hat:
								clothingTryOn.hatIndex = -1;
								characterCustomize.SetClothesData(playerPersistentData.CurrentClothes.ClothingHat, ClothingSelectionType.Hat);
								break;
							case ClothingSelectionType.Top:
								clothingTryOn.topIndex = -1;
								characterCustomize.SetClothesData(playerPersistentData.CurrentClothes.ClothingTop, ClothingSelectionType.Top);
								break;
							case ClothingSelectionType.Bottom:
								clothingTryOn.bottomIndex = -1;
								characterCustomize.SetClothesData(playerPersistentData.CurrentClothes.ClothingBottom, ClothingSelectionType.Bottom);
								break;
							case ClothingSelectionType.Outfit:
								clothingTryOn.outfitIndex = -1;
								characterCustomize.SetClothesData(playerPersistentData.CurrentClothes.ClothingOutfit, ClothingSelectionType.Outfit);
								break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Reverts every slot to the saved clothes and ends the session. Unlike the per-slot overload
	/// it needs no tracked entry, and StopShopping runs even when the character or saved data is
	/// missing.
	/// </summary>
	public void Discard(PlayerController playerController, ClothesShopChangingRoom changingRoom = null)
	{
		if (!playerController)
		{
			return;
		}

		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					SavePlayerPersistentData playerPersistentData = playerController.GetPlayerPersistentData();
					if (playerPersistentData != null)
					{
						characterCustomize.SetClothesData(playerPersistentData.CurrentClothes);
					}
				}
			}
		}
		
		this.StopShopping(playerController, changingRoom);
	}

	/// <summary>
	/// Dresses the player in a piece and records its catalog index for pricing. A piece that
	/// IsInCatalog rejects is neither shown nor recorded, so only catalog items can reach the
	/// price.
	/// </summary>
	public void TryOn(PlayerController playerController, ClothingAssetReference clothingPiece)
	{
		if (!playerController || clothingPiece == null)
		{
			return;
		}
		
		if (!this.catalog)
		{
			return;
		}
		
		CharacterClothingTryOn clothingTryOn;
		if (this.controllerTryingOn.TryGetValue(playerController, out clothingTryOn))
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					ShopClothesTypeCatalog typeCatalog = this.GetCatalog(clothingPiece.selectionType);
					if (playerController.GetPlayerPersistentData() == null)
					{
						return;
					}

					if (typeCatalog == null)
					{
						return;
					}

					int index;
					if (typeCatalog.IsInCatalog(clothingPiece, out index))
					{
						switch (clothingPiece.selectionType)
						{
							case ClothingSelectionType.Hat:
								clothingTryOn.hatIndex = index;
								break;
							case ClothingSelectionType.Top:
								clothingTryOn.topIndex = index;
								break;
							case ClothingSelectionType.Bottom:
								clothingTryOn.bottomIndex = index;
								break;
							case ClothingSelectionType.Outfit:
								clothingTryOn.outfitIndex = index;
								break;
						}

						characterCustomize.SetClothingPiece(clothingPiece, clothingPiece.selectionType);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Orbits the preview camera each frame. The cached seat-to-focus offset is turned
	/// rotationValue degrees about world up and added to the seat position, and then the camera
	/// looks at the driver's head.
	/// </summary>
	private IEnumerator RotateCoroutine(CharacterClothingTryOn tryOn)
	{
		while (true)
		{
			yield return null;
			
			WobblyOnlyShowCharacterCamera wobblyOnlyShowCharacterCamera = tryOn.camera;
			if (wobblyOnlyShowCharacterCamera)
			{
				PlayerSeat driversSeat = tryOn.changingRoom.GetDriversSeat();
				if (driversSeat)
				{
					wobblyOnlyShowCharacterCamera.transform.position = driversSeat.transform.position + Quaternion.AngleAxis(tryOn.rotationValue, Vector3.up) * tryOn.changingRoom.GetCameraOffset();

					PlayerController driverController = tryOn.changingRoom.GetDriverController();
					if (driverController)
					{
						PlayerCharacter playerCharacter = driverController.GetPlayerCharacter();
						if (playerCharacter)
						{
							PlayerBody playerBody = playerCharacter.GetPlayerBody();
							if (playerBody)
							{
								wobblyOnlyShowCharacterCamera.transform.LookAt(playerBody.GetHead().transform);
							}
						}
					}
				}
			}

			// LerpAngle eases the angle along the shorter arc with t = deltaTime * 5. At 60 fps t
			// is about 0.083, so a turn from 0 toward 90 moves about 7.5 degrees in the first
			// frame. A turn from 350 toward 10 passes through 0.
			tryOn.rotationValue = Mathf.LerpAngle(tryOn.rotationValue, tryOn.targetRotationValue, Time.deltaTime * 5f);
		}
	}

	/// <summary>
	/// Returns null when no catalog is assigned or the type has no case here; TryOn stops in that
	/// case.
	/// </summary>
	public ShopClothesTypeCatalog GetCatalog(ClothingSelectionType selectionType)
	{
		if (this.catalog)
		{
			switch (selectionType)
			{
				case ClothingSelectionType.Hat:
					return this.catalog.GetHatCatalog();
				case ClothingSelectionType.Top:
					return this.catalog.GetTopCatalog();
				case ClothingSelectionType.Bottom:
					return this.catalog.GetBottomCatalog();
				case ClothingSelectionType.Outfit:
					return this.catalog.GetOutfitCatalog();
			}
		}

		return null;
	}

	/// <summary>
	/// Sums the recorded pieces and skips any slot whose index is -1. The indices are set only by
	/// TryOn from the same catalog. Example: an unlocked hat plus a top priced 15 gives 0 + 15 =
	/// 15.
	/// </summary>
	public int GetOverallPrice(PlayerController playerController)
	{
		if (!playerController)
		{
			return 0;
		}
		
		int price = 0;
		PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
		CharacterClothingTryOn tryOn;
		if (unlocker && this.controllerTryingOn.TryGetValue(playerController, out tryOn))
		{
			if (tryOn.hatIndex >= 0)
			{
				price += this.GetItemPrice(unlocker, this.catalog.GetHatCatalog()[tryOn.hatIndex]);
			}

			if (tryOn.topIndex >= 0)
			{
				price += this.GetItemPrice(unlocker, this.catalog.GetTopCatalog()[tryOn.topIndex]);
			}

			if (tryOn.bottomIndex >= 0)
			{
				price += this.GetItemPrice(unlocker, this.catalog.GetBottomCatalog()[tryOn.bottomIndex]);
			}

			if (tryOn.outfitIndex >= 0)
			{
				price += this.GetItemPrice(unlocker, this.catalog.GetOutfitCatalog()[tryOn.outfitIndex]);
			}
		}

		return price;
	}

	/// <summary>
	/// A piece the player already owns costs 0, and a null item also counts as 0.
	/// </summary>
	private int GetItemPrice(PlayerControllerUnlocker unlocker, ShopClothingItem item)
	{
		if (!unlocker || item == null)
		{
			return 0;
		}

		// Unlocked items cost 0
		if (unlocker.IsClothingUnlocked(item.clothingPrefabReference))
		{
			return 0;
		}

		return item.itemPrice;
	}

	/// <summary>
	/// Sets the angle that RotateCoroutine eases the preview orbit toward; untracked players are
	/// ignored.
	/// </summary>
	public void SetTargetRotationValue(PlayerController playerController, float targetRotationValue)
	{
		CharacterClothingTryOn tryOn;
		if (this.controllerTryingOn.TryGetValue(playerController, out tryOn))
		{
			tryOn.targetRotationValue = targetRotationValue;
		}
	}

	public float GetTargetRotationValue(PlayerController playerController)
	{
		CharacterClothingTryOn tryOn;
		if (this.controllerTryingOn.TryGetValue(playerController, out tryOn))
		{
			return tryOn.targetRotationValue;
		}

		return 0.0f;
	}

	/// <summary>
	/// Each for-sale check returns false when no catalog is assigned.
	/// </summary>
	public bool HasHatsForSale()
	{
		return this.catalog != null && this.catalog.HasHats();
	}

	public bool HasTopsForSale()
	{
		return this.catalog != null && this.catalog.HasTops();
	}

	public bool HasBottomsForSale()
	{
		return this.catalog != null && this.catalog.HasBottoms();
	}

	public bool HasOutfitsForSale()
	{
		return this.catalog != null && this.catalog.HasOutfits();
	}
}
