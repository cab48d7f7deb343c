/*
 * Runs a dye station where the local player seated in its ActionEnterExitInteract recolours one
 * clothing piece, watches a rotating preview, and pays a fixed cost to keep the colour. Seating a
 * local driver calls StartDye, which builds the preview camera, the render texture and the
 * rotation coroutine and opens the dye canvas. Leaving calls StopDye, which tears these down and
 * resets the character to the saved clothes. Session state lives in single fields, so one player
 * dyes here at a time. Buy and CancelDyeShop both ask the seat to release the player, which leads
 * to StopDye.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class DyeShop : HawkNetworkBehaviour
{
	private const int RenderTexture_Width = 720;
	private const int RenderTexture_Height = 1280;
    private const int RenderTexture_Depth = 24;

    /// <summary>
    /// Buy charges this amount; with a cost of 0, anyone can buy whatever their money.
    /// </summary>
    [SerializeField]
    private int cost = 20;
    
    /// <summary>
    /// The colour methods act on this slot, which stays Hat until the UI picks another.
    /// </summary>
    private ClothingSelectionType selectedClothing = ClothingSelectionType.Hat;
    
    private ActionEnterExitInteract actionInteract;
	private WobblyOnlyShowCharacterCamera playerTargetCamera;
	private RenderTexture playerRenderTexture;
	private float rotationValue;
	private float targetRotationValue;
	private Coroutine rotateCoroutine;
	private Vector3 cameraOffset;

	/// <summary>
	/// Awake requires the ActionEnterExitInteract to have both a camera focus and a drivers seat,
	/// because the seat-to-focus offset is read here without checks.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		// Cache parent information
		this.actionInteract = GetComponent<ActionEnterExitInteract>();
		this.actionInteract.onDriverChanged += this.OnDriverChanged;
		
		// Cache camera offset for positioning and rotating
		this.cameraOffset = this.actionInteract.GetCameraFocus().transform.position - this.actionInteract.GetDriversSeat().transform.position;
	}

	private void StartDye(PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}
		
		// The camera field also marks an open session, so a second StartDye before StopDye is
		// refused, since only one preview camera is kept.
		if (this.playerTargetCamera)
		{
			Debug.LogError($"You can only have one active player target camera");
			return;
		}
		
		if (this.rotateCoroutine != null)
		{
			StopCoroutine(this.rotateCoroutine);
		}

		// The coroutine skips positioning until playerTargetCamera exists.
		this.rotateCoroutine = StartCoroutine(this.RotateCoroutine());
		
		// Setup render texture and shopping camera for this player
		if (this.actionInteract)
		{
			CameraFocus cameraFocus = this.actionInteract.GetCameraFocus();
			if (cameraFocus)
			{
				cameraFocus.SetUsingCharacterCutoff(false);

				GameObject targetCameraObject = new GameObject("Target Camera");
				if (targetCameraObject)
				{
					targetCameraObject.transform.parent = cameraFocus.transform;
					targetCameraObject.transform.localPosition = Vector3.zero;
					targetCameraObject.transform.localRotation = Quaternion.identity;

					this.playerTargetCamera = targetCameraObject.AddComponent<WobblyOnlyShowCharacterCamera>();
				}

				PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
				if (playerCharacter)
				{
					this.playerTargetCamera.Assign(playerCharacter.GetPlayerCharacterCustomize());
				}

				Camera sceneCamera = this.playerTargetCamera.GetCamera();
				if (sceneCamera)
				{
					sceneCamera.clearFlags = CameraClearFlags.SolidColor;

					// A texture left from an earlier session is released before it is replaced.
					if (this.playerRenderTexture)
					{
						this.playerRenderTexture.Release();
					}
					
					this.playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);

					sceneCamera.targetTexture = this.playerRenderTexture;
				}
			}
		}

		// Display ui
		PlayerBasedUI playerBasedUi = playerController.GetPlayerBasedUI();
		if (playerBasedUi)
		{
			UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUi.GetUIGameplayCanvas();
			if (gameplayCanvas)
			{
				UIPlayerBasedGameplayShopCanvas gameplayShopCanvas = gameplayCanvas.GetShopCanvas();
				if (gameplayShopCanvas)
				{
					gameplayShopCanvas.ShowDyeCanvas(this);
				}
			}
		}
	}
	
	/// <summary>
	/// Stops the orbit, destroys the camera, releases the texture and hides the canvas. DiscardDye
	/// then resets the character to the saved clothes, which drops any unpaid colour change.
	/// </summary>
	private void StopDye(PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		if (this.rotateCoroutine != null)
		{
			StopCoroutine(this.rotateCoroutine);
		}
		
		if (this.playerTargetCamera)
		{
			Destroy(this.playerTargetCamera.gameObject);
			this.playerTargetCamera = null;

			if (this.playerRenderTexture)
			{
				this.playerRenderTexture.Release();
				this.playerRenderTexture = null;
			}
		}

		PlayerBasedUI playerBasedUi = playerController.GetPlayerBasedUI();
		if (playerBasedUi)
		{
			UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUi.GetUIGameplayCanvas();
			if (gameplayCanvas)
			{
				UIPlayerBasedGameplayShopCanvas gameplayShopCanvas = gameplayCanvas.GetShopCanvas();
				if (gameplayShopCanvas)
				{
					gameplayShopCanvas.HideDyeCanvas(this);
				}
			}
		}

		this.DiscardDye(playerController);
	}

	/// <summary>
	/// Sends the character's current clothes, including the previewed colour, through
	/// ClientUpdateClothes.
	/// </summary>
	private void ApplyDye(PlayerController playerController)
	{
		PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
		if (playerCharacter)
		{
			CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
			if (characterCustomize)
			{
				playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
			}
		}
	}

	/// <summary>
	/// Restores every slot from the saved CurrentClothes, and does nothing if the player has no
	/// saved data.
	/// </summary>
	private void DiscardDye(PlayerController playerController)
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

	/// <summary>
	/// Example with a cost of 20: 20 money gives 20 - 20 = 0 and passes, while 19 money fails and
	/// nothing happens, with no prompt shown here.
	/// </summary>
	public void Buy(PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
		if (employment)
		{
			int localMoney = employment.GetLocalMoney();
			if (this.cost == 0 || localMoney - this.cost >= 0)
			{
				employment.UpdateMoney(-this.cost);

				// ApplyDye must run before RequestExit, because the exit path reaches DiscardDye,
				// which resets the character to the saved clothes.
				this.ApplyDye(playerController);
				if (this.actionInteract)
				{
					this.actionInteract.RequestExit(playerController);
				}
			}
		}
	}

	/// <summary>
	/// Leaves without paying, and the exit path's DiscardDye resets the previewed colour.
	/// </summary>
	public void CancelDyeShop(PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}
		
		if (this.actionInteract)
		{
			this.actionInteract.RequestExit(playerController);
		}
	}
	
	/// <summary>
	/// Uses the same orbit as the clothes shop preview: the seat position plus cameraOffset turned
	/// rotationValue degrees about world up, looking at the driver's head, with the angle eased
	/// toward the target by t = deltaTime * 5.
	/// </summary>
	private IEnumerator RotateCoroutine()
	{
		while (true)
		{
			yield return null;
			
			WobblyOnlyShowCharacterCamera wobblyOnlyShowCharacterCamera = this.playerTargetCamera;
			if (wobblyOnlyShowCharacterCamera)
			{
				PlayerSeat driversSeat = this.actionInteract.GetDriversSeat();
				if (driversSeat)
				{
					wobblyOnlyShowCharacterCamera.transform.position = driversSeat.transform.position + Quaternion.AngleAxis(this.rotationValue, Vector3.up) * this.cameraOffset;

					PlayerController driverController = this.actionInteract.GetDriverController();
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

			this.rotationValue = Mathf.LerpAngle(this.rotationValue, this.targetRotationValue, Time.deltaTime * 5f);
		}
	}

	/// <summary>
	/// Releases the preview texture if the station is destroyed during a session.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (this.playerRenderTexture)
		{
			this.playerRenderTexture.Release();
			this.playerRenderTexture = null;
		}
	}

	/// <summary>
	/// The previous driver is handled first, so that StopDye clears playerTargetCamera before
	/// StartDye checks it when one local player replaces another.
	/// </summary>
	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (previousDriver != null && previousDriver.IsLocal())
		{
			this.StopDye(previousDriver);
		}

		if (currentDriver != null && currentDriver.IsLocal())
		{
			this.StartDye(currentDriver);
		}
	}

	public int GetCost()
	{
		return this.cost;
	}

	public void SetTargetRotationValue(float targetRotationValue)
	{
		this.targetRotationValue = targetRotationValue;
	}

	public float GetTargetRotationValue()
	{
		return this.targetRotationValue;
	}

	public RenderTexture GetPlayerRenderTexture()
	{
		return this.playerRenderTexture;
	}

	/// <summary>
	/// Fetches the component lazily, so that callers get it even before Awake has cached it.
	/// </summary>
	public ActionEnterExitInteract GetActionEnterExitInteract()
	{
		if (this.actionInteract == null)
		{
			this.actionInteract = GetComponent<ActionEnterExitInteract>();
		}

		return this.actionInteract;
	}

	public void SetSelectedClothes(ClothingSelectionType selectedClothing)
	{
		this.selectedClothing = selectedClothing;
	}

	/// <summary>
	/// Reports on the current driver, not on a given player, and returns false when the seat is
	/// empty.
	/// </summary>
	public bool IsWearingOutfit()
	{
		if (!this.actionInteract)
		{
			return false;
		}

		PlayerController playerController = this.actionInteract.GetDriverController();
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					return characterCustomize.IsWearingOutfit();
				}
			}
		}

		return false;
	}
	
	/// <summary>
	/// Returns the given player's selected piece's primary colour, or white when that slot has no
	/// piece.
	/// </summary>
	public Color GetCurrentClothingColor(PlayerController playerController)
	{
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					ClothingPiece playerClothingPiece = characterCustomize.GetClothingPiece(this.selectedClothing);
					if (playerClothingPiece)
					{
						return playerClothingPiece.GetPrimaryColor();
					}
				}
			}
		}

		return Color.white;
	}

	/// <summary>
	/// Recolours the driver's selected piece on the character as a preview; the exit path's
	/// DiscardDye resets it.
	/// </summary>
	public void SetCurrentClothingColor(Color color)
	{
		if (!this.actionInteract)
		{
			return;
		}
		
		PlayerController playerController = this.actionInteract.GetDriverController();
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					ClothingPiece playerClothingPiece = characterCustomize.GetClothingPiece(this.selectedClothing);
					if (playerClothingPiece)
					{
						playerClothingPiece.SetPrimaryColor(color);
					}
				}
			}
		}
	}

	/// <summary>
	/// Resets the driver's selected piece through ClothingPiece.Default, which is also only a
	/// preview until Buy.
	/// </summary>
	public void SetCurrentClothingToDefault()
	{
		if (!this.actionInteract)
		{
			return;
		}
		
		PlayerController playerController = this.actionInteract.GetDriverController();
		if (playerController)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
				if (characterCustomize)
				{
					ClothingPiece playerClothingPiece = characterCustomize.GetClothingPiece(this.selectedClothing);
					if (playerClothingPiece)
					{
						playerClothingPiece.Default();
					}
				}
			}
		}
	}
}
