/*
 * Switches two FMOD loops by how many gameplay cameras each trigger holds: every enter or exit on
 * either trigger reruns CheckAudio, which starts or stops the exterior and interior instances.
 * While the interior loop plays, Update feeds it the plane's pitch as AxisX. OnDestroy stops both
 * immediately and releases them.
 */
using FMODUnity;
using UnityEngine;

/// <summary>
/// This class is used for handling audio when inside the plane and interior / outside the plane
/// </summary>
public class WeatherResearchStormPlaneAudio : MonoBehaviour
{
	[SerializeField] private WobblyAudioCameraTrigger worldTrigger;
	[SerializeField] private WobblyAudioCameraTrigger insidePlaneTrigger;

	[SerializeField, EventRef] private string exteriorSound = "event:/Objects/WeatherStation/Objects_Weather_Storm_Plane_Exterior";
	[SerializeField, EventRef] private string interiorSound = "event:/Objects/WeatherStation/Objects_2D_Weather_Storm_Plane_Interior";

	private FMOD.Studio.EventInstance exteriorInstance;
	private FMOD.Studio.EventInstance interiorInstance;

	private void Awake()
	{
		insidePlaneTrigger.onCameraEntered += OnInsidePlaneTriggerEnter;
		insidePlaneTrigger.onCameraExited += OnInsidePlaneTriggerExit;

		worldTrigger.onCameraEntered += OnInsideWorldTriggerEnter;
		worldTrigger.onCameraExited += OnInsideWorldTriggerExit;
	}

	private void OnInsideWorldTriggerEnter(GameplayCamera gameplayCamera)
	{
		CheckAudio();
	}

	private void OnInsideWorldTriggerExit(GameplayCamera gameplayCamera)
	{
		CheckAudio();
	}

	private void OnInsidePlaneTriggerEnter(GameplayCamera gameplayCamera)
	{
		CheckAudio();
	}

	private void OnInsidePlaneTriggerExit(GameplayCamera gameplayCamera)
	{
		CheckAudio();
	}

	private void CheckAudio()
	{
		int numberOfCamerasInsideOutside = worldTrigger.GetGameplayCameras().Count;
		int numberOfCamerasInsidePlane = insidePlaneTrigger.GetGameplayCameras().Count;

		//Make an exterior sound
		if ( numberOfCamerasInsideOutside > 0 && numberOfCamerasInsideOutside != numberOfCamerasInsidePlane )
		{
			if (!exteriorInstance.isValid())
			{
				exteriorInstance = RuntimeManager.CreateInstance(exteriorSound);
				// Attached to the plane so the exterior sound is positioned in 3D; the interior
				// one is left unattached.
				RuntimeManager.AttachInstanceToGameObject(exteriorInstance, insidePlaneTrigger.transform);
				exteriorInstance.start();
			}
		}
		else
		{
			if (exteriorInstance.isValid())
			{
				exteriorInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				exteriorInstance.release();
				// Clearing the handle makes isValid false, so the next check creates a fresh
				// instance.
				exteriorInstance.clearHandle();
			}
		}

		//Inside the plane sound
		if ( numberOfCamerasInsidePlane > 0)
		{
			if (!interiorInstance.isValid())
			{
				interiorInstance = RuntimeManager.CreateInstance(interiorSound);
				interiorInstance.start();
			}
		}
		else
		{
			if (interiorInstance.isValid())
			{
				interiorInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				interiorInstance.release();
				interiorInstance.clearHandle();
			}
		}
	}

	private void Update()
	{
		if ( interiorInstance.isValid() )
		{
			Vector3 forward = insidePlaneTrigger.transform.forward;

			// Yaw-only rotation, so forwardDirection is the plane's heading with pitch and roll
			// removed.
			Quaternion rotInverse = Quaternion.Euler( 0f, insidePlaneTrigger.transform.eulerAngles.y, 0f);

			//Direction the plane is facing
			Vector3 forwardDirection = (rotInverse * Vector3.forward);
			// The angle between the level heading and the actual nose is the size of the pitch,
			// made negative when the nose points down: 20° up gives 20, 20° down gives -20.
			float angleBetween = Mathf.Abs( Vector3.SignedAngle(forwardDirection, forward, Vector3.right) );

			//Check if Pitch Down
			if (Vector3.Dot(Vector3.up, forward) < 0f)
			{
				angleBetween *= -1f;
			}

			interiorInstance.setParameterByName("AxisX", angleBetween) ;
		}
	}

	private void OnDestroy()
	{
		if (interiorInstance.isValid())
		{
			interiorInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			interiorInstance.release();
		}

		if (exteriorInstance.isValid())
		{
			exteriorInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			exteriorInstance.release();
		}
	}
}
