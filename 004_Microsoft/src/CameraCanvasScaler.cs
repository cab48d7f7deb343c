using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Canvas scaler that measures against the camera viewport instead of the full screen, so each
/// split-screen view scales by its own size.
/// </summary>
public class CameraCanvasScaler : CanvasScaler {
	private const float kLogBase = 2f;

	private Canvas canvas;

	protected override void OnEnable() {
		// The canvas is fetched before base.OnEnable, which can trigger a scale pass that reads
		// it.
		canvas = GetComponent<Canvas>();

		base.OnEnable();

		if (Application.isPlaying) {
			if (GameplayCameraManager.Instance) {
				// Only subscribed while playing, because in edit mode these managers and events do
				// not run.
				GameplayCameraManager.Instance.onCameraAssigned.AddCallback(OnCameraChanged);
				GameplayCameraManager.Instance.onCameraUnassigned.AddCallback(OnCameraChanged);
			}

			GameInstance.onScreenSizeChanged += OnScreenSizeChanged;
			SaveGameManager.onApplySettings += OnApplySettings;
		}
	}

	protected override void OnDisable() {
		base.OnDisable();

		if (Application.isPlaying) {
			// InstanceExists avoids creating the manager during teardown just to unsubscribe.
			if (GameplayCameraManager.InstanceExists) {
				GameplayCameraManager.Instance.onCameraAssigned.RemoveCallback(OnCameraChanged);
				GameplayCameraManager.Instance.onCameraUnassigned.RemoveCallback(OnCameraChanged);
			}

			GameInstance.onScreenSizeChanged -= OnScreenSizeChanged;
			SaveGameManager.onApplySettings -= OnApplySettings;
		}
	}

	private void OnScreenSizeChanged(Vector2 resolution) {
	}

	private void OnApplySettings() {
	}

	private void OnCameraChanged(GameplayCamera camera) {
	}

	protected override void HandleScaleWithScreenSize() {
		Vector2 screenSize = new Vector2(Screen.width, Screen.height);

		if (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null) {
			// Camera rect is in normalized 0 to 1 units. A half-width split view on 1920x1080
			// measures as 960x1080.
			screenSize.x *= canvas.worldCamera.rect.width;
			screenSize.y *= canvas.worldCamera.rect.height;
		}

		float scaleFactor = 0;
		switch (m_ScreenMatchMode) {
			case ScreenMatchMode.MatchWidthOrHeight: {
				// We take the log of the relative width and height before taking the average.
				// Then we transform it back in the original space.
				// the reason to transform in and out of logarithmic space is to have better behavior.
				// If one axis has twice resolution and the other has half, it should even out if widthOrHeight value is at 0.5.
				// In normal space the average would be (0.5 + 2) / 2 = 1.25
				// In logarithmic space the average is (-1 + 1) / 2 = 0

				float logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, kLogBase);
				float logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, kLogBase);
				// Example: reference 1920x1080, view 960x1080 and match 0.5 give logWidth -1 and
				// logHeight 0. The average is -0.5, so the scale is about 0.707.
				float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
				scaleFactor = Mathf.Pow(kLogBase, logWeightedAverage);

				break;
			}
			case ScreenMatchMode.Expand:
				// Expand takes the smaller ratio so the whole reference area fits inside the view.
				scaleFactor = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
				break;
			case ScreenMatchMode.Shrink:
				// Shrink takes the larger ratio so the reference area covers the view, cropping
				// one axis.
				scaleFactor = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
				break;
		}

		SetScaleFactor(scaleFactor);
		SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
	}

	public void SetIsDirty(bool bIsDirty) {
	}
}
