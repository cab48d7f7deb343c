/*
 * Positions a screen marker over a WorldIcon for one player's camera. CreateInstance parents the
 * marker to the canvas, binds the icon and hooks the camera's pre-cull event. It does this at
 * once, or after onGameplayCameraCreated fires if the player has no camera yet. On each pre-cull
 * the marker hides when the icon is inactive, the global toggle is off or the icon is behind the
 * camera; otherwise it refreshes the sprite, moves to the icon's projected point and fades by
 * distance.
 */
using System;

using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIPlayerBasedWorldIcon : MonoBehaviour
{
	[SerializeField]
	private RectTransform target;

	[SerializeField]
	private Image image;

	/// <summary>
	/// Static, so one switch shows or hides markers for every player.
	/// </summary>
	public static bool WorldIconsVisible = true;

	/// <summary>
	/// Squared distances, compared with sqrMagnitude so no square root is taken: 10 units gives 100
	/// and 30 gives 900.
	/// </summary>
	private const float FadeDistance_Min_Sqrt = 10f * 10f;

	private const float FadeDistance_Max_Sqrt = 30f * 30f;

	private GameplayCamera gameplayCamera;

	private WorldIcon worldIcon;

	private UIPlayerBasedGameplayWorldIconCanvas worldIconCanvas;

	private RectTransform myRectTransform;
	public static UIPlayerBasedWorldIcon CreateInstance(UIPlayerBasedWorldIcon prefab, UIPlayerBasedGameplayWorldIconCanvas worldCanvas, WorldIcon worldIcon)
	{
		UIPlayerBasedWorldIcon uIPlayerBasedWorldIcon = null;
		if (prefab != null && worldIcon != null && worldCanvas != null)
		{
			uIPlayerBasedWorldIcon = UnityEngine.Object.Instantiate(prefab, worldCanvas.transform, false);
			if (uIPlayerBasedWorldIcon != null)
			{
				uIPlayerBasedWorldIcon.SetWorldIcon(worldIcon);
				uIPlayerBasedWorldIcon.worldIconCanvas = worldCanvas;
				PlayerController playerController = worldCanvas.GetPlayerController();
				if (playerController != null)
				{
					uIPlayerBasedWorldIcon.gameplayCamera = playerController.GetGameplayCamera();
					if (uIPlayerBasedWorldIcon.gameplayCamera == null)
					{
						playerController.onGameplayCameraCreated += uIPlayerBasedWorldIcon.OnGameplayCameraCreated;
					}
					else
					{
						uIPlayerBasedWorldIcon.OnGameplayCameraAssigned(uIPlayerBasedWorldIcon.gameplayCamera);
					}
				}
			}
		}
		return uIPlayerBasedWorldIcon;
	}

	private void Awake()
	{
		myRectTransform = GetComponent<RectTransform>();
		if (target != null)
		{
			target.gameObject.SetActive(false);
		}
	}

	private void SetSprite(Sprite sprite)
	{
		image.sprite = sprite;
	}

	private void SetWorldIcon(WorldIcon worldIcon)
	{
		// Only the first icon is kept; later calls are ignored.
		if (this.worldIcon == null)
		{
			this.worldIcon = worldIcon;
			if (worldIcon != null)
			{
				SetSprite(worldIcon.GetSprite());
			}
		}
	}

	private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
	{
		// Unsubscribes after the first call, so a later camera creation on this player does not
		// bind the marker again.
		playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
		this.gameplayCamera = gameplayCamera;
		OnGameplayCameraAssigned(gameplayCamera);
	}

	private void OnGameplayCameraAssigned(GameplayCamera gameplayCamera)
	{
		if (gameplayCamera != null)
		{
			gameplayCamera.onPreCull += OnGameplayCameraPreCull;
		}
	}

	private void OnGameplayCameraPreCull(GameplayCamera gameplayCamera)
	{
		if (worldIcon != null && myRectTransform != null && gameplayCamera.GetUICamera() != null)
		{
			Camera camera = gameplayCamera.GetCamera();
			if (camera != null)
			{
				if (worldIcon.gameObject.activeInHierarchy && WorldIconsVisible)
				{
					Vector3 forward = camera.transform.forward;
					Vector3 toIcon = worldIcon.transform.position - camera.transform.position;
					Vector3 normalized = toIcon.normalized;
					float dot = Vector3.Dot(forward, normalized);
					// A negative dot means the icon is behind the camera, where the screen
					// projection would land on a mirrored point.
					target.gameObject.SetActive(dot >= 0f);
					if (target.gameObject.activeSelf)
					{
						SetSprite(worldIcon.GetSprite());
						Vector3 position = worldIcon.transform.position;
						Vector2 screenPoint = camera.WorldToScreenPoint(position);
						// If the point can't be mapped into the canvas rect, the marker keeps its
						// last position.
						if (RectTransformUtility.ScreenPointToLocalPointInRectangle(gameplayCamera.GetCanvasRectTransform(), screenPoint, camera, out var localPoint))
						{
							myRectTransform.anchoredPosition = localPoint;
						}
						float sqrMagnitude = toIcon.sqrMagnitude;
						float alpha = 1f;
						if (sqrMagnitude <= FadeDistance_Max_Sqrt)
						{
							// Between 10 and 30 units, alpha rises linearly over 900 - 100 = 800:
							// at 20 units (400) it is (400 - 100) / 800 = 0.375, and beyond 30
							// units it stays 1.
							alpha = (sqrMagnitude - FadeDistance_Min_Sqrt) / 800f;
						}
						Color color = image.color;
						color.a = alpha;
						image.color = color;
					}
				}
				else
				{
					target.gameObject.SetActive(false);
				}
			}
		}
	}
}
