/*
 * Lets the local player in the wardrobe seat preview and change clothes. When a local player
 * becomes the driver, a session starts. It builds a camera that renders the character into a
 * render texture, runs a coroutine that orbits that camera around the seat, and opens the wardrobe
 * UI. The UI calls TryOn to preview pieces on the character. It then calls Apply to send the
 * chosen clothes, or Back to restore the saved ones. Both end the session and tear down the camera
 * and UI.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UMod;
using UMod.Shared;
using UnityEngine;

[DisallowMultipleComponent]
public class Wardrobe : StaticObject
{
	private const int RenderTexture_Width = 720;
	private const int RenderTexture_Height = 1280;
	private const int RenderTexture_Depth = 24;

	private ActionEnterExitInteract actionEnterExitInteract;
	private WobblyOnlyShowCharacterCamera playerTargetCamera;
	private RenderTexture playerRenderTexture;

	/// <summary>
	/// Offset from the driver's seat to the camera focus. It is captured once in NetworkStart and
	/// rotated by rotationValue every frame.
	/// </summary>
	private Vector3 cameraOffset;
	private float rotationValue;
	private float targetRotationValue;
	private Coroutine rotateCoroutine;
	private bool bShowAllClothes;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionEnterExitInteract = GetComponent<ActionEnterExitInteract>();
        actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        // NetworkStart needs an ActionEnterExitInteract that has both a camera focus and a
        // driver's seat. OnReset adds the component when it is missing.
        cameraOffset = actionEnterExitInteract.GetCameraFocus().transform.position - actionEnterExitInteract.GetDriversSeat().transform.position;
    }

	protected virtual void OnReset()
	{
		if(!GetComponent<ActionEnterExitInteract>())
		{
			gameObject.AddComponent<ActionEnterExitInteract>();
		}
	}

    protected override void OnDestroy()
    {
        base.OnDestroy();

		if (playerRenderTexture)
		{
			playerRenderTexture.Release();
			Destroy(playerRenderTexture);
		}
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Only the local player's side acts. The previous driver is discarded first, which
        // restores their saved clothes before a new session begins.
        if(previousDriver && previousDriver.IsLocal())
        {
            Discard(previousDriver);
        }

        if(currentDriver && currentDriver.IsLocal())
        {
            StartCustomize(currentDriver);
        }
    }

    private void StartCustomize(PlayerController playerController)
    {
        rotationValue = 0f;
        targetRotationValue = 0f;
        // Stopping the old coroutine first prevents two orbit loops from moving the camera at
        // once.
        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }

        rotateCoroutine = StartCoroutine(RotateCoroutine());

		//set up render texture
		if (!playerTargetCamera)
		{
			// The camera is built only when none exists. StopCustomize destroys it, so each
			// session gets a fresh one at the camera focus with zero local offset.
			CameraFocus cameraFocus = actionEnterExitInteract.GetCameraFocus();
			if (cameraFocus)
			{
				GameObject cameraTransform = new GameObject("CameraObject");
				cameraTransform.transform.parent = cameraFocus.transform;
				cameraTransform.transform.localPosition = Vector3.zero;
				cameraTransform.transform.localRotation = Quaternion.identity;

				cameraFocus.SetUsingCharacterCutoff(false);
				playerTargetCamera = cameraTransform.gameObject.AddComponent<WobblyOnlyShowCharacterCamera>();
				PlayerCharacter character = playerController.GetPlayerCharacter();
				if (character)
				{
					playerTargetCamera.Assign(character.GetPlayerCharacterCustomize());
				}

				Camera camera = playerTargetCamera.GetCamera();
				if(camera)
				{
					camera.clearFlags = CameraClearFlags.Color;

					if(playerRenderTexture)
					{
						playerRenderTexture.Release();
					}					
					// A 720 by 1280 portrait target with a 24-bit depth buffer, which the camera
					// clears to a solid colour before drawing.
					playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);
					camera.targetTexture = playerRenderTexture;
				}
			}
		}
		PlayerBasedUI basedUI = playerController.GetPlayerBasedUI();
		if (basedUI)
		{
			UIPlayerBasedGameplayCanvas canvas = basedUI.GetUIGameplayCanvas();
			if (canvas)
			{
				canvas.ShowWardrobe(this);
			}
		}
    }

    private void StopCustomize(PlayerController playerController)
    {
        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }

		if(playerTargetCamera)
		{
			// The render texture is released only when a camera existed, because StartCustomize
			// creates the two together.
			Destroy(playerTargetCamera.gameObject);
			playerTargetCamera = null;
			if(playerRenderTexture)
			{
				playerRenderTexture.Release();
				playerRenderTexture = null;
			}
		}

		PlayerBasedUI basedUI = playerController.GetPlayerBasedUI();
		if (basedUI)
		{
			UIPlayerBasedGameplayCanvas canvas = basedUI.GetUIGameplayCanvas();
			if (canvas)
			{
				canvas.HideWardrobe();
			}
		}

		// An exit is requested only while this player is still the driver. When this is called
		// from OnDriverChanged the driver has already changed, so no exit is requested.
		if(GetDriverController() == playerController)
		{
			actionEnterExitInteract?.RequestExit(playerController);
		}
	}

	private IEnumerator RotateCoroutine()
	{
		while(true)
		{
			yield return null;

			WobblyOnlyShowCharacterCamera camera = playerTargetCamera;
			if(camera)
			{
				PlayerSeat seat = actionEnterExitInteract.GetDriversSeat();
				if (seat)
				{
					// The seat offset is rotated about world up by rotationValue, so the camera
					// circles the seat at a fixed distance and aims at the driver's head.
					camera.transform.position = seat.transform.position + Quaternion.AngleAxis(rotationValue, Vector3.up) * cameraOffset;
					PlayerController currentDriver = actionEnterExitInteract.GetDriverController();
					if (currentDriver)
					{
						PlayerCharacter character = currentDriver.GetPlayerCharacter();
						if (character)
						{
							PlayerBody playerBody = character.GetPlayerBody();
							if (playerBody)
							{
								camera.transform.LookAt(playerBody.GetHead().transform);
							}
						}
					}
				}
			}

			// Eases toward the target along the shortest arc. At 60 fps t is about 0.083, so each
			// frame closes roughly 8% of the gap. Going from 350 to 10 degrees passes through 0.
			rotationValue = Mathf.LerpAngle(rotationValue, targetRotationValue, Time.deltaTime * 5f);
		}
	}

	public void Apply()
	{
		PlayerController driverController = GetDriverController();
		if (driverController)
		{
			PlayerCharacter playerCharacter = driverController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					// Sends the previewed clothes before ending the session. Back reverts them
					// instead.
					driverController.ClientUpdateClothes(characterCustomize.GetClothesData());
				}
			}
			StopCustomize(driverController);
		}
	}

	private void Discard(PlayerController playerController)
	{
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
					if (persistentData != null)
					{
						// Reverts any TryOn previews to the clothes stored in the player's
						// persistent data.
						characterCustomize.SetClothesData(persistentData.CurrentClothes);
					}
				}
			}
			StopCustomize(playerController);
		}
	}

	public void Back()
	{
		Discard(GetDriverController());
	}

	public void TryOn(ClothingAssetReference clothingPiece)
	{
		PlayerController controller = GetDriverController();
		if (controller)
		{
			PlayerControllerUnlocker unlocker = controller.GetPlayerControllerUnlocker();
			if (unlocker)
			{
				PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
				if (playerCharacter)
				{
					CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
					if (customize)
					{
						// Only changes the character's customize component, which Apply later
						// sends or Discard reverts. Nothing happens without a driver, unlocker,
						// character and customize.
						customize.SetClothingPiece(clothingPiece, clothingPiece.selectionType, null, unlocker.GetClothingData(clothingPiece));
					}
				}
			}
		}
	}

	public List<ClothingAssetReference> GetUnlockClothingPrefabs(PlayerController playerController, ClothingSelectionType selectionType)
	{
		// Always returns a new list, which is empty when the player or unlocker is missing.
		List<ClothingAssetReference> result = new List<ClothingAssetReference>();
		if (playerController)
		{
			PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
			if (unlocker)
			{
				result.AddRange(unlocker.GetAllUnlockedClothing(selectionType));
			}
		}
		return result;
	}

	public void SetTargetRotationValue(float targetRotationValue)
	{
		this.targetRotationValue = targetRotationValue;
	}

	public float GetTargetRotationValue()
	{
		return targetRotationValue;
	}

	public PlayerController GetDriverController()
	{
		return actionEnterExitInteract != null ? actionEnterExitInteract.GetDriverController() : null;
	}

	public RenderTexture GetPlayerRenderTexture()
	{
		return playerRenderTexture;
	}

	public void SetShowAllClothes(bool bShowAllClothes)
	{
		// Only stored here for callers to read back; the wardrobe itself does not use it.
		this.bShowAllClothes = bShowAllClothes;
	}

	public bool IsShowingAllClothes()
	{
		return bShowAllClothes;
	}
}
