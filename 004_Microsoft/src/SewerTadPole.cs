/*
 * Turns targetTransform about the up axis before each gameplay camera culls, so it faces that
 * camera horizontally. The callback is cached in Awake so the same delegate is added on enable and
 * removed on disable.
 */
using System;
using UnityEngine;

public class SewerTadPole : MonoBehaviour
{
	private Action<GameplayCamera> onCameraPreCull;
	[SerializeField] private Transform targetTransform;

	private void Awake()
	{
		onCameraPreCull = OnCameraPreCull;
	}

	private void OnEnable()
	{
		if (UnitySingleton<GameplayCameraManager>.Instance)
		{
			UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.AddCallback(onCameraPreCull);
		}
	}
	
	private void OnDisable()
	{
		if (UnitySingleton<GameplayCameraManager>.InstanceExists)
		{
			UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.RemoveCallback(onCameraPreCull);
		}
	}
	
	private void OnCameraPreCull(GameplayCamera gameplayCamera)
	{
		var local = transform.InverseTransformPoint(gameplayCamera.transform.position);
		
		// Atan2(x, z) gives the yaw toward the camera; a camera at local (1, y, 1) yields 45
		// degrees.
		var rotation = Quaternion.AngleAxis(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, Vector3.up);
		targetTransform.localRotation = rotation;
	}
}
