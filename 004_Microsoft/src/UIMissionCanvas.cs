/*
 * Singleton mission canvas whose PlayCutscene coroutine instantiates a cutscene prefab under
 * cutsceneParent. A loading screen keyed to this canvas covers the load. The coroutine then waits
 * for the cutscene to finish before releasing it.
 */
using System.Collections;
using DalbeRo.Utils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Prefab, true, "Prefabs/UI/Mission-Canvas")]
public class UIMissionCanvas : UICanvas
{
	[SerializeField]
	private Transform cutsceneParent;

	public IEnumerator PlayCutscene(AssetReference assetReference, System.Action onComplete = null)
	{
		UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this);
		AsyncOperationHandle<GameObject> handle = assetReference.InstantiateAsync(cutsceneParent);
		yield return handle;
		UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(this);
		if (handle.Status == AsyncOperationStatus.Succeeded)
		{
			UIMissionCutscenePages cutscene = handle.Result.GetComponent<UIMissionCutscenePages>();
			if (cutscene)
			{
				cutscene.Show();
				// Waits until the cutscene object is destroyed or reports that it is no longer
				// showing, then releases the Addressables instance and calls back.
				yield return new WaitUntil(() => !cutscene || !cutscene.IsShowing());
				Addressables.ReleaseInstance(handle);
				onComplete?.Invoke();
				yield break;
			}
			Debug.LogError("This cutscene doesn't use " + typeof(UIMissionCutscenePages));
			Object.Destroy(handle.Result);
			onComplete?.Invoke();
		}
	}
}
