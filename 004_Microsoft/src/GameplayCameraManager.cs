/*
 * Keeps the list of gameplay cameras and gives each active one its share of the screen for
 * split-screen play. It also sets how many FMOD listeners there are and relays each camera's cull
 * and render callbacks through one set of events. Cameras enter the active set through
 * AssignActive and leave it through UnassignActive. Both calls re-subscribe the camera's callbacks
 * and re-run UpdateCameras, which lays out viewports, resizes FMOD listeners and reapplies saved
 * settings. A separate list filled by Assign/Unassign records every camera, active or not, and
 * only IterateAllGameplayCameras reads it.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Global, false)]
public class GameplayCameraManager : UnitySingleton<GameplayCameraManager>
{
	/// <summary>
	/// Raised before the layout is recomputed, so a handler sees the new camera in the active list
	/// but not its final viewport yet.
	/// </summary>
	public HawkAction<GameplayCamera> onCameraAssigned = new();

	public HawkAction<GameplayCamera> onCameraUnassigned = new();

	/// <summary>
	/// These four render-stage events are fed by every active camera through the Camera* relays
	/// below, so subscribers hear all split-screen views without hooking each camera.
	/// </summary>
	public HawkAction<GameplayCamera> onCameraPreCull = new();

	public HawkAction<GameplayCamera> onCameraPrePostCull = new();

	public HawkAction<GameplayCamera> onCameraPreRender = new();

	public HawkAction<GameplayCamera> onCameraPostRender = new();

	/// <summary>
	/// Fired after every layout pass, even when the split mode matched no layout case.
	/// </summary>
	public HawkAction onCamerasViewPortsUpdated = new();

	/// <summary>
	/// Order comes from AssignActive calls and the index decides each camera's screen region, so
	/// removing one camera moves every later camera into an earlier slot.
	/// </summary>
	private List<GameplayCamera> activeCameras = new();

	/// <summary>
	/// Kept apart from activeCameras; a camera can be in either list, both or neither, and Add
	/// allows duplicates.
	/// </summary>
	private List<GameplayCamera> allCameras = new();

	protected override void Awake()
	{
		base.Awake();
	}

	private void OnEnable()
	{
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	private void OnDisable()
	{
		SaveGameManager.onApplySettings -= OnApplySettings;

		onCameraAssigned.Clear();
		onCameraUnassigned.Clear();
		onCameraPreCull.Clear();
		onCameraPreRender.Clear();
		onCameraPostRender.Clear();
		onCameraPrePostCull.Clear();
		// Set to null rather than cleared; every invoke uses ?., so later layout passes don't
		// throw.
		onCamerasViewPortsUpdated = null;
	}

	private void Update()
	{
	}

	private void OnApplySettings()
	{
		UpdateCamerasViewRect();
	}

	public void Assign(GameplayCamera gameplayCamera)
	{
		allCameras.Add(gameplayCamera);
	}

	public void Unassign(GameplayCamera gameplayCamera)
	{
		allCameras.Remove(gameplayCamera);
	}

	public void AssignActive(GameplayCamera gameplayCamera)
	{
		// Added before the event and the layout pass, so handlers and UpdateCameras already count
		// this camera.
		activeCameras.Add(gameplayCamera);
		onCameraAssigned?.Invoke(gameplayCamera);
		gameplayCamera.onPreCull += CameraPreCull;
		gameplayCamera.onPrePostCull += CameraPrePostCull;
		gameplayCamera.onPreRender += CameraPreRender;
		gameplayCamera.onPostRender += CameraPostRender;
		UpdateCameras();
	}

	public void UnassignActive(GameplayCamera gameplayCamera)
	{
		// Unsubscribes the same four relays AssignActive added, so a removed camera no longer
		// feeds the shared events.
		activeCameras.Remove(gameplayCamera);
		onCameraUnassigned?.Invoke(gameplayCamera);
		gameplayCamera.onPreCull -= CameraPreCull;
		gameplayCamera.onPrePostCull -= CameraPrePostCull;
		gameplayCamera.onPreRender -= CameraPreRender;
		gameplayCamera.onPostRender -= CameraPostRender;
		UpdateCameras();
	}

	/// <summary>
	/// Viewports are laid out first, then the listener count is matched to the new camera count,
	/// then saved settings are reapplied on top.
	/// </summary>
	private void UpdateCameras()
	{
		UpdateCamerasViewRect();
		UpdateFMOD();
		UpdateCameraFarClipPlane();

		if (SaveGameManager.Instance != null)
			SaveGameManager.Instance.ApplyAllSettings();
	}

	private void CameraPreCull(GameplayCamera camera)
	{
		onCameraPreCull?.Invoke(camera);
	}

	private void CameraPrePostCull(GameplayCamera camera)
	{
		onCameraPrePostCull?.Invoke(camera);
	}

	private void CameraPreRender(GameplayCamera camera)
	{
		onCameraPreRender?.Invoke(camera);
	}

	private void CameraPostRender(GameplayCamera camera)
	{
		onCameraPostRender?.Invoke(camera);
	}

	private void UpdateCameraFarClipPlane()
	{
	}

	private void UpdateCamerasViewRect()
	{
		// Horizontal is the fallback when there is no save manager or no options data; a mode
		// outside both switch cases leaves every viewport as it was.
		SplitscreenMode splitMode = SplitscreenMode.Horizontal;

		if (SaveGameManager.InstanceExists)
		{
			SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
			if (optionsData != null)
				splitMode = optionsData.splitScreenMode;
		}

		switch (splitMode)
		{
			case SplitscreenMode.Horizontal:
				UpdateCamerasViewRect_Horizontal();
				break;

			case SplitscreenMode.Vertical:
				UpdateCamerasViewRect_Vertical();
				break;
		}

		onCamerasViewPortsUpdated?.Invoke();
	}

	/// <summary>
	/// Viewport rects are normalized with origin bottom-left. With mult 1, inv_mult is 0.5 and
	/// start is 0, so two cameras get left half (0,0,0.5,1) and right half (0.5,0,0.5,1).
	/// </summary>
	private void UpdateCamerasViewRect_Vertical()
	{
		const float mult = 1;
		const float inv_mult = mult * 0.5f;
		const float start = (1f - mult) * 0.5f;

		int activeCameraCount = activeCameras.Count;

		if (activeCameraCount == 1)
		{
			activeCameras[0]?.SetViewRect(new Rect(start, start, mult, mult));
		}
		else if (activeCameraCount == 2)
		{
			activeCameras[0]?.SetViewRect(new Rect(start, start, inv_mult, mult));
			activeCameras[1]?.SetViewRect(new Rect(inv_mult + start, start, inv_mult, mult));
		}
		else if (activeCameraCount == 3)
		{
			// Camera 0 takes the full-height left column, camera 1 the bottom-right quarter and
			// camera 2 the top-right quarter.
			activeCameras[0]?.SetViewRect(new Rect(start, start, inv_mult, mult));
			activeCameras[1]?.SetViewRect(new Rect(inv_mult + start, start, inv_mult, inv_mult));
			activeCameras[2]?.SetViewRect(new Rect(inv_mult + start, inv_mult + start, inv_mult, inv_mult));
		}
		else if (activeCameraCount == 4)
		{
			// Quarter order: top-left, bottom-left, bottom-right, top-right.
			activeCameras[0]?.SetViewRect(new Rect(start, inv_mult + start, inv_mult, inv_mult));
			activeCameras[1]?.SetViewRect(new Rect(start, start, inv_mult, inv_mult));
			activeCameras[2]?.SetViewRect(new Rect(inv_mult + start, start, inv_mult, inv_mult));
			activeCameras[3]?.SetViewRect(new Rect(inv_mult + start, inv_mult + start, inv_mult, inv_mult));
		}
		else if (activeCameraCount > 4)
		{
			// With more than four cameras nothing is laid out, and with zero nothing is set.
			Debug.LogError("There is too many cameras!");
		}
	}

	private void UpdateCamerasViewRect_Horizontal()
	{
		const float mult = 1;
		const float inv_mult = mult * 0.5f;
		const float start = (1f - mult) * 0.5f;

		int activeCameraCount = activeCameras.Count;

		if (activeCameraCount == 1)
		{
			activeCameras[0]?.SetViewRect(new Rect(start, start, mult, mult));
		}
		else if (activeCameraCount == 2)
		{
			// The first camera takes the top half (y 0.5) and the second the bottom half (y 0).
			activeCameras[0]?.SetViewRect(new Rect(start, inv_mult + start, mult, inv_mult));
			activeCameras[1]?.SetViewRect(new Rect(start, start, mult, inv_mult));
		}
		else if (activeCameraCount == 3)
		{
			// Camera 0 spans the full width on top, and cameras 1 and 2 split the bottom row left
			// and right.
			activeCameras[0]?.SetViewRect(new Rect(start, inv_mult + start, mult, inv_mult));
			activeCameras[1]?.SetViewRect(new Rect(start, start, inv_mult, inv_mult));
			activeCameras[2]?.SetViewRect(new Rect(inv_mult + start, start, inv_mult, inv_mult));
		}
		else if (activeCameraCount == 4)
		{
			activeCameras[0]?.SetViewRect(new Rect(start, inv_mult + start, inv_mult, inv_mult));
			activeCameras[1]?.SetViewRect(new Rect(start, start, inv_mult, inv_mult));
			activeCameras[2]?.SetViewRect(new Rect(inv_mult + start, start, inv_mult, inv_mult));
			activeCameras[3]?.SetViewRect(new Rect(inv_mult + start, inv_mult + start, inv_mult, inv_mult));
		}
		else if (activeCameraCount > 4)
		{
			Debug.LogError("There is too many cameras!");
		}
	}

	private void UpdateFMOD()
	{
		FMOD.Studio.System fmodStudioSystem = RuntimeManager.StudioSystem;

		// At least one listener stays even with no cameras, and the count is capped at 8; for
		// example 3 cameras give 3 listeners and 10 give 8.
		int numListeners = Mathf.Clamp(activeCameras.Count, 1, 8);
		fmodStudioSystem.setNumListeners(numListeners);
		// Updating the studio system right away applies the new listener count this frame.
		fmodStudioSystem.update();
	}

	/// <summary>
	/// Returns the live list, not a copy, so a caller that changes it changes the layout order.
	/// </summary>
	public List<GameplayCamera> GetCameras() { return activeCameras; }

	public void IterateGameplayCameras(Action<GameplayCamera> expression)
	{
		foreach (GameplayCamera gameplayCamera in activeCameras)
		{
			// Unity's bool check skips destroyed cameras still in the list as well as null ones;
			// the callback must not change the list, or the enumerator throws.
			if (gameplayCamera)
			{
				expression?.Invoke(gameplayCamera);
			}
		}
	}

	public void IterateAllGameplayCameras(Action<GameplayCamera> expression)
	{
		foreach (GameplayCamera gameplayCamera in allCameras)
		{
			if (gameplayCamera)
			{
				expression?.Invoke(gameplayCamera);
			}
		}
	}

	/// <summary>
	/// Returns null when no camera is active; otherwise the camera laid out first.
	/// </summary>
	public GameplayCamera GetFirstCamera()
	{
		GameplayCamera gameplayCamera = null;

		if (activeCameras.Count > 0)
		{
			gameplayCamera = activeCameras[0];
		}

		return gameplayCamera;
	}

	public int Count() { return activeCameras.Count; }
}
