/*
 * Shows a present's location texture on a renderer. SetWizardPresent loads the texture through
 * Addressables, and a coroutine writes it into the renderer's property block once it has loaded.
 * ReleasePresentLocationTexture sets the blend to 0 and frees the handle, and OnDestroy calls it
 * as well.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class WizardPresentFinderBall : MonoBehaviour
{
	[SerializeField] private Renderer renderer;

	private MaterialPropertyBlock propertyBlock;
	private static int ShaderID_PresentLocation = Shader.PropertyToID("_PresentLocation");
	private AsyncOperationHandle<Texture> handle;
	
	private void OnDestroy()
	{
		ReleasePresentLocationTexture();
	}

	public void SetWizardPresent(WizardPresent presentData)
	{
		if (presentData == null)
		{
			return;
		}
		
		if (propertyBlock == null)
		{
			propertyBlock = new MaterialPropertyBlock();
		}

		// An earlier load is released before a new one starts, so at most one texture handle is
		// held.
		if (handle.IsValid())
		{
			Addressables.Release(handle);
			handle = new AsyncOperationHandle<Texture>();
		}

		if (presentData.presentTextureReference != null && presentData.presentTextureReference.RuntimeKeyIsValid())
		{
			handle = Addressables.LoadAssetAsync<Texture>(presentData.presentTextureReference);
			StartCoroutine(UpdateRendererTexture());
		}
	}

	private IEnumerator UpdateRendererTexture()
	{
		yield return handle;
		if (handle.IsValid() && handle.Status == AsyncOperationStatus.Succeeded)
		{
			renderer.GetPropertyBlock(propertyBlock);
			propertyBlock.SetTexture(ShaderID_PresentLocation, handle.Result);
			// After a release has set the block's blend to 0, this copies the material's blend
			// value back so the texture shows again.
			propertyBlock.SetFloat("_LocationBlend", renderer.sharedMaterial.GetFloat("_LocationBlend"));
			renderer.SetPropertyBlock(propertyBlock);
		}
	}

	public void ReleasePresentLocationTexture()
	{
		// The handle only becomes valid inside SetWizardPresent, which also creates propertyBlock,
		// so the block exists whenever this branch runs. Resetting the handle makes a second call
		// do nothing.
		if (handle.IsValid())
		{
			renderer.GetPropertyBlock(propertyBlock);
			propertyBlock.SetFloat("_LocationBlend", 0f);
			renderer.SetPropertyBlock(propertyBlock);
			Addressables.Release(handle);
			handle = new AsyncOperationHandle<Texture>();
		}
	}
}
