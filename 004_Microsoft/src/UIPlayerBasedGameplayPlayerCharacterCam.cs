/*
 * Draws a floating view of another player's character, taken from that character's render-texture
 * camera, above the character's screen position. CreateInstance instantiates the prefab under the
 * manager and wires it up. Once the local player's gameplay camera exists, either at once or
 * through onGameplayCameraCreated, the instance subscribes to the UI camera's onPreCull. On each
 * pre-cull it decides visibility from view direction, distance fade and the static
 * PlayerCamVisible flag, then positions the overlay and tells the render-texture camera to show or
 * hide for this instance.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGameplayPlayerCharacterCam : MonoBehaviour {

	/// <summary>
	/// The height above the player in world units is distance * 0.1 + 5, clamped to 5..400; for
	/// example, at 100 units it is 15.
	/// </summary>
	private const float MIN_HEIGHT_OFFSET = 5f;
	private const float MAX_HEIGHT_OFFSET = 400f;
	private const float INC_HEIGHT_OFFSET = 0.1f;
	/// <summary>
	/// The overlay's full opacity; fading scales it down near the camera.
	/// </summary>
	private const float ALPHA = 0.5f;
	/// <summary>
	/// Fading runs from 30 to 30 + 50 = 80 units: nearer than 30 the overlay is hidden, at 55 its
	/// alpha is 0.25, and from 80 on it stays at ALPHA.
	/// </summary>
	private const float DST_FADE_START = 30f;
	private const float DST_FADE_END = 50f;

	/// <summary>
	/// Static, so it applies to every instance at once; it is read on each pre-cull.
	/// </summary>
	public static bool PlayerCamVisible = true;

	[SerializeField]
	private RectTransform playerUI;

	[SerializeField]
	private RawImage rawImage;

	[SerializeField]
	private Image backgroundImage;

	private PlayerCharacter playerCharacter;
	private UICamera uICamera;
	private GameplayCamera gameplayCamera;
	private RectTransform canvasRectTransform;
	private RectTransform rectTransform;
	private PlayerRenderTextureCamera renderTextureCamera;
	private UIPlayerBasedGameplayPlayerCharacterCamManager camManager;

	/// <summary>
	/// Returns null when the prefab, manager, character or the character's render-texture camera is
	/// missing; otherwise the instance is parented under the manager using local rather than world
	/// placement.
	/// </summary>
	public static UIPlayerBasedGameplayPlayerCharacterCam CreateInstance(UIPlayerBasedGameplayPlayerCharacterCamManager camManager, PlayerCharacter playerCharacter) {
		UIPlayerBasedGameplayPlayerCharacterCam playerCharacterCam = null;
		UIPlayerBasedGameplayPlayerCharacterCam prefab = UnitySingleton<PersistentContentManager>.Instance.GetBasedGameplayPlayerCharacterCamPrefab();
		if(prefab && camManager && playerCharacter) {
			PlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
			if(renderTextureCamera) {
				playerCharacterCam = GameObject.Instantiate(prefab, camManager.transform, false);

				playerCharacterCam.playerCharacter = playerCharacter;
				playerCharacterCam.rawImage.texture = renderTextureCamera.GetRenderTexture();
				playerCharacterCam.renderTextureCamera = renderTextureCamera;
				playerCharacterCam.camManager = camManager;

				PlayerController playerController = camManager.GetPlayerController();
				if(playerController) {
					playerCharacterCam.gameplayCamera = playerController.GetGameplayCamera();
					// If the local controller has no gameplay camera yet, setup waits for
					// onGameplayCameraCreated, and that handler unsubscribes itself on its first
					// call.
					if(!playerCharacterCam.gameplayCamera) {
						playerController.onGameplayCameraCreated += playerCharacterCam.OnGameplayCameraCreated;
					} else {
						playerCharacterCam.OnGameplayCameraAssigned(playerCharacterCam.gameplayCamera);

					}
				}

			}
		}
		return playerCharacterCam;
	}

	private void Awake() {
		UIPlayerBasedCanvas canvas = GetComponentInParent<UIPlayerBasedCanvas>();
		if(canvas)
			canvasRectTransform = canvas.GetComponent<RectTransform>();
		// Awake runs inside Instantiate, so this is cached before CreateInstance assigns the other
		// fields.
		rectTransform = GetComponent<RectTransform>();
	}

	private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera) {
		playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
		this.gameplayCamera = gameplayCamera;
		OnGameplayCameraAssigned(gameplayCamera);
	}

	private void OnGameplayCameraAssigned(GameplayCamera gameplayCamera) {
		if(!gameplayCamera) {
			return;
		}

		uICamera = gameplayCamera.GetUICamera();
		if(uICamera) {
			uICamera.onPreCull += OnUICameraPreCull;
		}
	}

	private void OnUICameraPreCull(UICamera uiCamera) {
		if(!playerCharacter || !playerUI) {
			return;
		}
		Camera camera = gameplayCamera.GetCamera();
		if(camera) {
			bool bIsShowingUI = false;
			// The overlay is not shown for the viewing controller's own character; bIsShowingUI
			// stays false and the overlay is hidden.
			if(playerCharacter.GetPlayerController() != camManager.GetPlayerController()) {

				Vector3 camForward = camera.transform.forward;
				Vector3 dirToPlayer = (playerCharacter.GetPlayerPosition() - camera.transform.position).normalized;

				// A non-negative dot product means the character is in front of or beside the
				// camera; when the character is behind it, the overlay is hidden.
				bIsShowingUI = Vector3.Dot(camForward, dirToPlayer) >= 0f && UIPlayerBasedGameplayPlayerCharacterCam.PlayerCamVisible;
				if(bIsShowingUI) {
					float distance = Vector3.Distance(playerCharacter.GetPlayerPosition(), camera.transform.position);
					// &= turns the result false when fading has made the overlay effectively
					// transparent.
					bIsShowingUI &= UpdateFading(distance);
					if(bIsShowingUI) {
						UpdateHeightOffset(camera, gameplayCamera.GetCanvasRectTransform(), distance);
					}
				}
			}
			// Both branches run on every pre-cull, so the render-texture camera learns this
			// instance's state each time the UI camera culls.
			if(bIsShowingUI) {
				playerUI.gameObject.SetActive(true);
				if(renderTextureCamera) {
					renderTextureCamera.Show(this);
				}
			} else {
				playerUI.gameObject.SetActive(false);
				if(renderTextureCamera) {
					renderTextureCamera.Hide(this);
				}
			}
		}
	}

	private bool UpdateFading(float distance) {
		float alpha = ALPHA;
		float midDistance = distance - DST_FADE_START;
		if(midDistance <= DST_FADE_END) {
			alpha = midDistance / DST_FADE_END;
			alpha = alpha * ALPHA;
		}
		if(backgroundImage) {
			Color color = backgroundImage.color;
			color.a = alpha;
			backgroundImage.color = color;
		}
		if(rawImage) {
			Color color = rawImage.color;
			color.a = alpha;
			rawImage.color = color;
		}
		// Alphas at or below 0.001, which covers every distance up to about 30.1, count as
		// invisible.
		return alpha > 0.001f;
	}

	private void UpdateHeightOffset(Camera camera, RectTransform canvasRectTransform, float distance) {
		if(camera && canvasRectTransform && rectTransform) {
			float heightOffset = Mathf.Clamp((distance * INC_HEIGHT_OFFSET) + MIN_HEIGHT_OFFSET, MIN_HEIGHT_OFFSET, MAX_HEIGHT_OFFSET);
			Vector3 playerPosition = playerCharacter.GetPlayerPosition();
			playerPosition.y += heightOffset;
			Vector2 screenPoint = (Vector2) camera.WorldToScreenPoint(playerPosition);

			Vector2 localPoint;
			// Converts the screen point into the gameplay canvas's local space with the same
			// camera; if the conversion fails, the previous position is kept.
			if(RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRectTransform, screenPoint, camera, out localPoint)) {
				rectTransform.anchoredPosition = localPoint;
			}
		}
	}

	/// <summary>
	/// Removes the pre-cull handler so the UI camera stops calling into this destroyed instance.
	/// </summary>
	private void OnDestroy() {
		if(uICamera) {
			uICamera.onPreCull -= OnUICameraPreCull;
		}
	}

}
