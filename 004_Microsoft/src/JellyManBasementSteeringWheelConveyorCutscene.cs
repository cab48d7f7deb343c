/*
 * A three-step steering wheel cutscene. StartCutscene places the wheel at startTransform and shows
 * it. The Cutscene coroutine runs the conveyor and its sound while moving the wheel to
 * endTransform. EndCutscene hides the wheel again. The move lasts the distance divided by the belt
 * speed.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;

public class JellyManBasementSteeringWheelConveyorCutscene : MonoBehaviour
{
	[SerializeField]
	[EventRef]
	private string cutsceneSound = "event:/Objects/JellyManMission/Objects_2D_JellyMission_ConveyerBelt_SteeringWheel";

	[SerializeField]
	private GameObject steeringWheelGameObject;

	[SerializeField]
	private ConveyorBeltPlatform conveyorBelt;

	[SerializeField]
	private Transform startTransform;

	[SerializeField]
	private Transform endTransform;

	private FMOD.Studio.EventInstance cutsceneSoundInstance;
	
	private void OnDestroy()
	{
		if (cutsceneSoundInstance.isValid())
		{
			cutsceneSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			cutsceneSoundInstance.release();
		}
	}

	public void StartCutscene()
	{
		if (steeringWheelGameObject && startTransform)
		{
			steeringWheelGameObject.transform.SetPositionAndRotation(startTransform.position, startTransform.rotation);
			steeringWheelGameObject.SetActive(true);
		}
	}

	public IEnumerator Cutscene()
	{
		if (startTransform && endTransform)
		{
			if (conveyorBelt)
			{
				if (!cutsceneSoundInstance.isValid())
				{
					cutsceneSoundInstance = RuntimeManager.CreateInstance(cutsceneSound);
					cutsceneSoundInstance.start();
				}
				conveyorBelt.SetIsOn_Internal(bOn: true);
				// For example, 10 units at a belt speed of 2 gives a 5 second move.
				float duration = Vector3.Distance(startTransform.position, endTransform.position) / conveyorBelt.GetSpeed();
				float time = Time.time;
				float percentage = 0f;
				// The loop exits only once percentage passes 1, so the final lerp gets a value
				// just above 1, which Vector3.Lerp clamps to the end point.
				while (percentage <= 1f)
				{
					yield return null;
					percentage = (Time.time - time) / duration;
					if (steeringWheelGameObject)
					{
						steeringWheelGameObject.transform.position = Vector3.Lerp(startTransform.position, endTransform.position, percentage);
					}
				}
			}
			if (conveyorBelt)
			{
				conveyorBelt.SetIsOn_Internal(bOn: false);
				if (cutsceneSoundInstance.isValid())
				{
					cutsceneSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
					cutsceneSoundInstance.release();
					// Clearing the handle makes isValid false, so a later run creates a fresh
					// instance.
					cutsceneSoundInstance.clearHandle();
				}
			}
		}
	}

	public void EndCutscene()
	{
		if (steeringWheelGameObject)
		{
			steeringWheelGameObject.SetActive(false);
		}
	}
}
