/*
 * Shows a name over a character for each gameplay camera, fading it with distance and hiding it
 * for chosen local players. Before each camera's cull, OnCameraPrePostCull decides whether this
 * camera's local player should see the name, sets its alpha, turns it to face along the camera and
 * switches the cached renderers on or off. After each render they are forced off again, so they
 * draw only for a camera that has just shown them. SetText changes the text and one frame later,
 * in a coroutine on NetworkCoroutine, rebuilds the renderer list.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
public class CharacterNameTag : MonoBehaviour {
	/// <summary>
	/// One list shared by all instances, cleared before each use and then copied into the
	/// instance's own list.
	/// </summary>
	private static readonly List<Renderer> RendererCache = new List<Renderer>();
	/// <summary>
	/// The name shows closer than 20 units and is fully opaque at 4; for example at distance 12 the
	/// fade is (12-4)/16 = 0.5, so alpha is 0.5.
	/// </summary>
	private const float NameVisibleDstMin = 20.0f;
	private const float NameVisibleDstMax = 4.0f;
	
	/// <summary>
	/// An extra condition that must return true for the name to show to any camera.
	/// </summary>
	public HawkFuncBool funcVisibleOverride = new HawkFuncBool();
	
	[SerializeField] private Transform overrideAnchor = null;
	
	private TextMeshPro textMeshPro;
	
	private List<Renderer> renderers;

	/// <summary>
	/// One bit per local player id; int.MaxValue sets bits 0 to 30, so all those players see the
	/// name at first.
	/// </summary>
	private int visibleMask = int.MaxValue;
	
	private Coroutine updateRenderersCoroutine;

	protected virtual void Awake() {
		textMeshPro = GetComponent<TextMeshPro>();
		
		if (!overrideAnchor) {
			overrideAnchor = transform;
		}
	}
	
	protected virtual void OnEnable() {
		if (GameplayCameraManager.Instance) {
			GameplayCameraManager.GetRawInstance().onCameraPrePostCull.AddCallback(OnCameraPrePostCull);
			GameplayCameraManager.GetRawInstance().onCameraPostRender.AddCallback(OnCameraPostRender);
		}
	}

	protected virtual void OnDisable() {
		if (GameplayCameraManager.InstanceExists) {
			GameplayCameraManager.GetRawInstance().onCameraPrePostCull.RemoveCallback(OnCameraPrePostCull);
			GameplayCameraManager.GetRawInstance().onCameraPostRender.RemoveCallback(OnCameraPostRender);
		}
	}

	protected virtual void OnDestroy() {
		Addressables.ReleaseInstance(gameObject);

		if (updateRenderersCoroutine != null && NetworkCoroutine.InstanceExists) {
			NetworkCoroutine.GetRawInstance().StopCoroutine(updateRenderersCoroutine);
		}
	}

	private void OnCameraPostRender(GameplayCamera gameplayCamera) {
		if (renderers != null) {
			foreach (Renderer renderer in renderers) {
				if (renderer) {
					renderer.forceRenderingOff = true;
				}
			}
		}
	}

	private void OnCameraPrePostCull(GameplayCamera gameplayCamera) {
		// Player id 0 is used when the camera has no player controller.
		int localPlayer = 0;
		if (gameplayCamera.GetPlayerController() != null) {
			localPlayer = gameplayCamera.GetPlayerController().GetLocalPlayerid();
		}
		
		bool bNameInRange = false;
		// The name needs both this player's bit in visibleMask and a true result from the
		// override.
		if ((visibleMask & (1 << localPlayer)) != 0 && funcVisibleOverride.Invoke()) {
			float dst = (gameplayCamera.transform.position - overrideAnchor.position).magnitude;
			if (dst < NameVisibleDstMin) {
				bNameInRange = true;

				Color color = textMeshPro.color;
				// Nearer than 4 the fade turns negative, so alpha goes above 1.
				float fade = (dst - NameVisibleDstMax) / (NameVisibleDstMin - NameVisibleDstMax);
				color.a = 1.0f - fade;
				textMeshPro.color = color;
				
				textMeshPro.transform.forward = gameplayCamera.transform.forward;
			}
		}
		
		if (renderers != null) {
			foreach (Renderer renderer in renderers) {
				if (renderer) {
					// Renderers stay off unless the name was in range for this camera.
					renderer.forceRenderingOff = !bNameInRange;
				}
			}
		}
	}

	public void SetText(string text) {
		if (textMeshPro) {
			textMeshPro.text = text;
		}

		if (updateRenderersCoroutine != null) {
			NetworkCoroutine.Instance.StopCoroutine(updateRenderersCoroutine);
		}
		// Any earlier pending refresh is stopped, so only the latest SetText rebuilds the list.
		updateRenderersCoroutine = NetworkCoroutine.Instance.StartCoroutine(UpdateRenderers());
	}

	private IEnumerator UpdateRenderers() {
		// hack wait for rendering to propagate
		yield return null;
		
		if (renderers == null) {
			renderers = new List<Renderer>();
		} 
		renderers.Clear();
		
		if (textMeshPro) {
			RendererCache.Clear();
			// GetComponentsInChildren also returns renderers on the TextMeshPro's own object.
			textMeshPro.GetComponentsInChildren(RendererCache);
			renderers.AddRange(RendererCache);
		}

		// Cleared so OnDestroy and the next SetText know no refresh is pending.
		updateRenderersCoroutine = null;
	}

	public void SetVisible(bool bVisible, int localPlayer) {
		if (bVisible) {
			// Example: local player 2 sets or clears bit value 4.
			visibleMask |= (1 << localPlayer);
		} else {
			visibleMask &= ~(1 << localPlayer);
		}
	}

	public void SetVisibleAll(bool bVisible) {
		if (bVisible) {
			visibleMask = int.MaxValue;
		} else {
			visibleMask = 0;
		}
	}
}
