using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Scene, true)]
public class MinimapCameraManager : UnitySingleton<MinimapCameraManager>
{
	/// <summary>
	/// Both events fire after the list changes, so handlers already see the updated list.
	/// </summary>
	public Action<MinimapCamera> onMinimapCameraAssigned;
	public Action<MinimapCamera> onMinimapCameraUnassigned;

	// Container of all assigned minimap cameras
	List<MinimapCamera> minimapCameras = new List<MinimapCamera>();

	protected override void Awake()
	{
		base.Awake();
	}

	public void Assign(MinimapCamera minimapCamera)
	{
		minimapCameras.Add(minimapCamera);

		// Invoke event for other callers
		onMinimapCameraAssigned?.Invoke(minimapCamera);
	}

	public void Unassign(MinimapCamera minimapCamera)
	{
		minimapCameras.Remove(minimapCamera);

		// Invoke event for other callers
		onMinimapCameraUnassigned?.Invoke(minimapCamera);
	}
}
