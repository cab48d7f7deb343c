/*
 * Serializes scene loads and unloads through one queue, so at most one operation is in flight at a
 * time. LoadSceneAsync and UnloadSceneAsync enqueue a LoadUnloadSceneData and call HandleNext.
 * HandleNext dequeues one entry, raises processingCount and passes the entry, with a shared
 * completion callback, to LoadSceneAsync_Internal or UnloadSceneAsync_Internal. That callback
 * raises onSceneLoaded or onSceneUnloaded and the request's complete delegate, then lowers
 * processingCount. One frame later it either starts the next entry or, once queue and in-flight
 * count are both empty, raises onFinishedAllSceneLoadingAsync. Addressable scenes are kept in
 * loadedAddressableScenes so an unload can return the SceneInstance its load produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

public class HawkSceneManager : MonoBehaviour
{
	// INTERFACE
	public delegate void LoadSceneDataDelegate(LoadUnloadSceneData sceneData);

	public delegate void UnloadSceneDataDelegate(LoadUnloadSceneData sceneData, string scenePath);

	/// <summary>
	/// Check if it's safe to unload a scene, return true to allow scene unloading
	/// </summary>
	internal static HawkFuncBool<Scene> isAllowedToUnloadScene = new HawkFuncBool<Scene>();

	/// <summary>
	/// Raised by HandleNextLoadingScene one frame after a completion that leaves nothing queued and
	/// nothing in flight.
	/// </summary>
	public static Action onFinishedAllSceneLoadingAsync;

	/// <summary>
	/// Invoked only for Single-mode loads, before the load starts and right after the addressable
	/// scene table is cleared.
	/// </summary>
	public static LoadSceneDataDelegate onPreLoadActiveScene;
	public static LoadSceneDataDelegate onSceneLoaded;
	public static UnloadSceneDataDelegate onSceneUnloaded;

	private static HawkSceneManager _Instance = null;

	private static Queue<LoadUnloadSceneData> pendingLoadingUnloading = new Queue<LoadUnloadSceneData>();

	/// <summary>
	/// Keyed by GetPath(); an entry is added when an addressable load succeeds and removed when its
	/// unload completes, whether that unload succeeded or not.
	/// </summary>
	private static Dictionary<string, SceneInstance>
		loadedAddressableScenes = new Dictionary<string, SceneInstance>();

	/// <summary>
	/// Loads that have started but not completed, compared by GetPathRaw() to reject duplicate
	/// requests.
	/// </summary>
	private static List<LoadUnloadSceneData> loadingScenes = new List<LoadUnloadSceneData>();
	private static List<LoadUnloadSceneData> unloadingScenes = new List<LoadUnloadSceneData>();

	// Slowly destroy unused objects, so we don't cause a big hitch on one frame
	private static Stack<GameObject> stackDestroyObjects = new Stack<GameObject>();

	/// <summary>
	/// Operations started but not yet completed; HandleNext starts work only when this is zero, so
	/// it stays at zero or one.
	/// </summary>
	private static int processingCount;

	/// <summary>
	/// Set when a Single-mode load completes (for addressables only on success) and cleared by
	/// ResetActiveSceneData.
	/// </summary>
	private static LoadUnloadSceneData activeSceneData;

	private static Scene destroyScene;

	private static bool bApplicationQuit = false;

	private static void TouchInstance()
	{
		// Unity's overloaded comparison also treats a destroyed instance as false, so a destroyed
		// singleton is recreated unless the application is quitting.
		if (_Instance == false && !bApplicationQuit)
		{
			GameObject NetworkManagerSingleton = new GameObject(typeof(HawkSceneManager) + "_Singleton");
			_Instance = NetworkManagerSingleton.AddComponent<HawkSceneManager>();
			DontDestroyOnLoad(NetworkManagerSingleton);
		}
	}

	private void Update()
	{
		UpdateSlowDestroy();
	}

	private void UpdateSlowDestroy()
	{
		if (stackDestroyObjects.Count == 0)
		{
			return;
		}

		// With 500 or fewer objects the rate grows with frame drop: at 30 fps the loss is 30, 30 /
		// 10 adds 3 for 4, clamped to 3; at 45 fps 15 / 10 adds 1 for 2. Above 500 the fixed 50
		// skips the clamp.
		int destroyPerFrame = 1; // 1 is minimal amount
		if (stackDestroyObjects.Count > 500)
		{
			destroyPerFrame = 50; // More is too much
		}
		else
		{
			// Detect performance loss
			int fps = (int)(1.0f / Time.unscaledDeltaTime);
			if (fps < 60)
			{
				int performanceLoss = 60 - fps;
				int destroyByPerformance = performanceLoss / 10;
				destroyPerFrame += destroyByPerformance;
			}

			destroyPerFrame = Mathf.Clamp(destroyPerFrame, 1, 3);
		}

		while (destroyPerFrame > 0)
		{
			if (stackDestroyObjects.Count == 0)
			{
				return;
			}

			// Objects already destroyed test false and are skipped but still use up this frame's
			// budget.
			GameObject destroyTarget = stackDestroyObjects.Pop();
			if (destroyTarget)
			{
				// ReleaseInstance returns false for objects not instantiated through Addressables,
				// which then fall back to a plain Destroy.
				if (!Addressables.ReleaseInstance(destroyTarget))
				{
					Destroy(destroyTarget);
				}
			}

			destroyPerFrame--;
		}
	}

	/// <summary>
	/// Only forgets the tracked SceneInstances; no scene is unloaded here.
	/// </summary>
	public static void ClearSubScenes()
	{
		loadedAddressableScenes.Clear();
	}

	/// <summary>
	/// Load a scene, where you can manage additional scenes
	/// </summary>
	public static void LoadSceneAsync(LoadUnloadSceneData sceneData)
	{
		sceneData.mode = LoadUnloadSceneData.LoadUnloadSceneMode.Load;

		// Reuse previous unload or load command if it loads or unloads the same scene
		if (sceneData.loadMode == LoadSceneMode.Single)
		{
			// Only the last queued entry is checked: a Load of the same raw path there gets the
			// new complete delegate chained on, and the new request is dropped, so both callers
			// are notified by the one load.
			if (pendingLoadingUnloading.Count > 0)
			{
				LoadUnloadSceneData lastPendingScene = pendingLoadingUnloading.Last();
				if (lastPendingScene.mode == sceneData.mode && lastPendingScene.GetPathRaw() == sceneData.GetPathRaw())
				{
					lastPendingScene.complete += sceneData.complete;
					return;
				}
			}

			// Keep some sanity to avoid multiple Single load requests
			if (loadingScenes.Count > 0 && loadingScenes[loadingScenes.Count - 1].GetPathRaw() == sceneData.GetPathRaw())
			{
				// Likewise joins the most recently started load of the same raw path instead of
				// queuing a second one.
				loadingScenes[loadingScenes.Count - 1].complete += sceneData.complete;
				return;
			}
		}

		// Additive loads are never merged here; duplicates among them are rejected later by
		// LoadSceneAsync_Internal.
		pendingLoadingUnloading.Enqueue(sceneData);

		HandleNext();
	}

	/// <summary>
	/// Returns false without starting anything when the raw path is already loading or the path is
	/// already in loadedAddressableScenes; HandleNext then reports failure, so the request's
	/// complete delegate is not invoked.
	/// </summary>
	private static bool LoadSceneAsync_Internal(LoadUnloadSceneData sceneData, Action<bool, LoadUnloadSceneData, string> onComplete)
	{
		foreach (LoadUnloadSceneData loadUnloadSceneData in loadingScenes)
		{
			if (loadUnloadSceneData.GetPathRaw() == sceneData.GetPathRaw())
			{
				// Skip if scene it's being loaded already
				return false;
			}
		}

		if (loadedAddressableScenes.ContainsKey(sceneData.GetPath()))
		{
			// Skip if scene is already loaded
			return false;
		}

		// Registered before the load starts so an identical request arriving meanwhile is rejected
		// by the loop above.
		loadingScenes.Add(sceneData);

		// A Single load replaces the loaded scenes, so the addressable table is emptied before the
		// new scene is added.
		if (sceneData.loadMode == LoadSceneMode.Single)
		{
			// The earlier it occurs is the better, because objects then can do that stuff.
			ClearSubScenes();
			onPreLoadActiveScene?.Invoke(sceneData);
		}

		if (sceneData.bAddressables)
		{
			// The scene activates as soon as it loads; the last argument is the load priority.
			AsyncOperationHandle<SceneInstance> handle = Addressables.LoadSceneAsync(sceneData.GetPath(), sceneData.loadMode,
				true, 100);

			handle.Completed += op =>
			{
				bool bSucceed = op.Status == AsyncOperationStatus.Succeeded;
				if (bSucceed)
				{
					// Stored so UnloadSceneAsync_Internal can hand this SceneInstance back to
					// Addressables.
					loadedAddressableScenes.Add(sceneData.GetPath(), handle.Result);

					if (sceneData.loadMode == LoadSceneMode.Single)
					{
						activeSceneData = sceneData;
					}
				}

				// Removed before onComplete, so the path no longer counts as loading when the next
				// request is processed.
				loadingScenes.Remove(sceneData);
				onComplete?.Invoke(bSucceed, sceneData, sceneData.GetLoadedScene().path);
			};
		}
		else // deprecated
		{
			// Loads by raw path and always reports success, without an entry in
			// loadedAddressableScenes.
			AsyncOperation asyncOp = SceneManager.LoadSceneAsync(sceneData.GetPathRaw(), sceneData.loadMode);
			asyncOp.completed += (AsyncOperation x) =>
			{
				if (sceneData.loadMode == LoadSceneMode.Single)
				{
					activeSceneData = sceneData;
				}

				loadingScenes.Remove(sceneData);
				onComplete?.Invoke(true, sceneData, sceneData.GetLoadedScene().path);
			};
		}

		return true;
	}

	/// <summary>
	/// Unload requests are never merged; each is queued as given.
	/// </summary>
	public static void UnloadSceneAsync(LoadUnloadSceneData sceneData)
	{
		sceneData.mode = LoadUnloadSceneData.LoadUnloadSceneMode.Unload;

		pendingLoadingUnloading.Enqueue(sceneData);

		HandleNext();
	}

	/// <param name="onComplete">Make sure that if it's successful that onSceneUnloaded gets called</param>
	private static void UnloadSceneAsync_Internal(LoadUnloadSceneData sceneData, Action<bool, LoadUnloadSceneData, string> onComplete)
	{
		Scene scene = SceneManager.GetSceneByName(sceneData.GetName());
		if (scene.IsValid() && scene.isLoaded)
		{
			// Read now, while the scene is still loaded, and passed through onComplete to
			// onSceneUnloaded.
			string scenePath = scene.path;

			if (sceneData.bAddressables)
			{
				if (loadedAddressableScenes.TryGetValue(sceneData.GetPath(), out SceneInstance sceneInstance))
				{
					// When the active scene is unloaded the whole table is cleared, not just this
					// entry.
					if (sceneInstance.Scene == SceneManager.GetActiveScene())
					{
						ClearSubScenes();
					}

					// The second argument releases the handle automatically once the unload
					// finishes.
					AsyncOperationHandle<SceneInstance> handle =
						Addressables.UnloadSceneAsync(sceneInstance, true);

					handle.Completed += op =>
					{
						bool bSucceed = op.Status == AsyncOperationStatus.Succeeded;
						loadedAddressableScenes.Remove(sceneData.GetPath());
						onComplete?.Invoke(bSucceed, sceneData, scenePath);
					};
				}
				else
				{
					Debug.LogWarning("Scene isn't loaded (Addressables): " + sceneData.GetPath());
					onComplete?.Invoke(false, sceneData, null);
				}
			}
			else // deprecated
			{
				if (scene == SceneManager.GetActiveScene())
				{
					ClearSubScenes();
				}

				SceneManager.UnloadSceneAsync(sceneData.GetPath()).completed += (AsyncOperation x) =>
				{
					onComplete?.Invoke(true, sceneData, scenePath);
				};
			}
		}
		else
		{
			// On failure HandleNext's callback skips the events and the complete delegate but
			// still lowers processingCount, so the queue keeps moving.
			Debug.LogWarning("Scene isn't loaded: " + sceneData.GetPath());
			onComplete?.Invoke(false, sceneData, null);
		}
	}

	public static bool HasFinishedAllSceneAsyncLoading()
	{
		return pendingLoadingUnloading.Count == 0 && processingCount == 0;
	}

	public static void ResetActiveSceneData()
	{
		// Cleared at once, so GetActiveSceneData returns null while the queued unload is still
		// pending.
		if (activeSceneData != null)
		{
			UnloadSceneAsync(activeSceneData);
			activeSceneData = null;
		}
	}

	public static LoadUnloadSceneData GetActiveSceneData()
	{
		return activeSceneData;
	}

	/// <summary>
	/// Retries the queue head a frame later; a blocked unload repeats this each frame until
	/// isAllowedToUnloadScene permits it.
	/// </summary>
	private static IEnumerator HandleNextDelay()
	{
		yield return null;
		HandleNext();
	}

	private static void HandleNext()
	{
		if (pendingLoadingUnloading.Count == 0) return;
		if (processingCount != 0) return;

		// Peeked, not dequeued, so a deferred unload stays at the head and holds back everything
		// behind it.
		LoadUnloadSceneData sceneData = pendingLoadingUnloading.Peek();
		if (sceneData.mode == LoadUnloadSceneData.LoadUnloadSceneMode.Unload)
		{
			Scene loadedScene = sceneData.GetLoadedScene();
			// Requests whose scene is not valid skip the check, and without a NetworkCoroutine
			// instance a refusal is ignored and the unload starts now.
			if (loadedScene.IsValid())
			{
				// If not allowed yet, try next frame
				if (!isAllowedToUnloadScene.Invoke(loadedScene) && NetworkCoroutine.Instance)
				{
					NetworkCoroutine.GetRawInstance().StartCoroutine(HandleNextDelay());
					return;
				}
			}
		}

		// Shared by both operations; complete is nulled after invoking so chained delegates fire
		// once.
		Action<bool, LoadUnloadSceneData, string> onComplete = (bSuccess, data, path) =>
		{
			if (bSuccess)
			{
				if (data.mode == LoadUnloadSceneData.LoadUnloadSceneMode.Load)
				{
					onSceneLoaded?.Invoke(data);
				}
				else
				{
					onSceneUnloaded?.Invoke(data, path);
				}

				data.complete?.Invoke(data);
				data.complete = null;
			}

			processingCount--;
			if (NetworkCoroutine.Instance)
			{
				NetworkCoroutine.Instance.StartCoroutine(HandleNextLoadingScene());
			}
		};

		processingCount++; // Increment early due to the possibility that LoadingScene or UnloadingScene call HandleNextLoadingScene
		LoadUnloadSceneData loadUnloadSceneData = pendingLoadingUnloading.Dequeue();

		if (loadUnloadSceneData.mode == LoadUnloadSceneData.LoadUnloadSceneMode.Load)
		{
			bool bSuccess = LoadSceneAsync_Internal(loadUnloadSceneData, onComplete);
			if (!bSuccess)
			{
				onComplete?.Invoke(false, loadUnloadSceneData, null);
			}
		}
		else
		{
			UnloadSceneAsync_Internal(loadUnloadSceneData, onComplete);
		}

		// Usually returns at once because processingCount is now one; if the operation completed
		// synchronously, as when a duplicate load is rejected, the count is back to zero and the
		// next request starts immediately.
		HandleNext();
	}

	internal static IEnumerator HandleNextLoadingScene()
	{
		yield return null;
		// Requests queued during the one-frame wait are processed first, delaying the finished
		// event.
		if (HasFinishedAllSceneAsyncLoading())
		{
			onFinishedAllSceneLoadingAsync?.Invoke();
		}
		else
		{
			HandleNext();
		}
	}

	/// <summary>
	/// processingCount is at most one, so this is the queue length plus one while an operation
	/// runs.
	/// </summary>
	public static int GetAwaitingLoadingCount()
	{
		return pendingLoadingUnloading.Count + processingCount;
	}

	public static int GetCurrentDestroyStackCount()
	{
		return stackDestroyObjects.Count;
	}
}
