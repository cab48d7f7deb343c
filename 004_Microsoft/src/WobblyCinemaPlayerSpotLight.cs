/*
 * Tints lights and renderers to follow the colour of the video while a camera is inside
 * cameraTrigger. UpdateLight runs only between the first camera entering and the last one leaving;
 * every 0.1 s it reads one pixel near the centre of the video texture, and each frame it eases the
 * lights and the _Tint property toward that colour. readPixelTex is a 1x1 texture created in
 * NetworkPost and destroyed in OnDestroy.
 */
using HawkNetworking;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

public class WobblyCinemaPlayerSpotLight : HawkNetworkSubBehaviour
{
	private static int ShaderPropertyID_Emission = Shader.PropertyToID("_Tint");

	[SerializeField]
	private Light[] lights;

	[SerializeField]
	private Renderer[] renderers;

	[SerializeField]
	private VideoPlayer videoPlayer;

	[SerializeField]
	private WobblyAudioCameraTrigger cameraTrigger;

	private Coroutine updateLightCoroutine;

	private Texture2D readPixelTex;

	private MaterialPropertyBlock propertyBlock;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		propertyBlock = new MaterialPropertyBlock();
	}

	public override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		if (cameraTrigger.ContainsCameras())
		{
			// The coroutine yields before its first read, so readPixelTex, created just below,
			// already exists by then.
			OnFirstCameraEntered(cameraTrigger.GetGameplayCameras().First());
		}
		readPixelTex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false, linear: true);
		cameraTrigger.onFirstCameraEntered += OnFirstCameraEntered;
		cameraTrigger.onLastCameraExited += OnLastCameraExited;
	}

	private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
	{
		if (updateLightCoroutine != null)
		{
			StopCoroutine(updateLightCoroutine);
		}
		updateLightCoroutine = StartCoroutine(UpdateLight());
	}

	private void OnLastCameraExited(GameplayCamera gameplayCamera)
	{
		if (updateLightCoroutine != null)
		{
			StopCoroutine(updateLightCoroutine);
			updateLightCoroutine = null;
		}
	}

	private void OnDestroy()
	{
		if (readPixelTex)
		{
			UnityEngine.Object.Destroy(readPixelTex);
			readPixelTex = null;
		}
	}

	private IEnumerator UpdateLight()
	{
		float time = Time.time;
		if (!videoPlayer)
		{
			yield break;
		}
		Color color = Color.black;
		Color colorTarget = Color.black;
		while (true)
		{
			yield return null;
			if (Time.time - time >= 0.1f)
			{
				time = Time.time;
				if (videoPlayer.texture)
				{
					// The video texture is used as a RenderTexture and made active so ReadPixels
					// copies from it.
					RenderTexture rt = videoPlayer.texture as RenderTexture;
					RenderTexture.active = rt;
					// Copying starts one pixel below and left of the centre; only the first pixel
					// of the 1x1 texture is used.
					readPixelTex.ReadPixels(new Rect(rt.width / 2 - 1, rt.height / 2 - 1, rt.width / 2, rt.height / 2), 0, 0);
					colorTarget = readPixelTex.GetPixel(0, 0);
					// Clears the active render texture after reading.
					RenderTexture.active = null;
				}
			}
			// Lerping by deltaTime moves about 1/60 of the remaining gap per frame at 60 fps, so
			// colour changes fade in over a few seconds.
			color = Color.Lerp(color, colorTarget, Time.deltaTime);
			foreach (Light light in lights)
			{
				light.color = color;
			}
			if (renderers == null)
			{
				continue;
			}
			foreach (Renderer obj in renderers)
			{
				obj.GetPropertyBlock(propertyBlock);
				propertyBlock.SetColor(ShaderPropertyID_Emission, color);
				obj.SetPropertyBlock(propertyBlock);
			}
		}
	}
}
