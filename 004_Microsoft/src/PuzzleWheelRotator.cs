/*
 * Watches this hinged body's rotation in FixedUpdate. Whenever it has turned more than 0.1 degrees
 * from the last recorded rotation, it raises onUpdatedRotation and starts the move sound if none
 * is playing. Once rotation settles and the sound has run at least half a second since it started,
 * the sound fades out and its handle is released.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[RequireComponent(typeof(HingeJoint))]
public class PuzzleWheelRotator : StaticObject
{
	public Action onUpdatedRotation;

	[SerializeField]
	[EventRef]
	private string playOnMove = "event:/Objects/Temple/Objects_WheelPuzzleRotator_Spin";

	private Rigidbody rigidbody;

	private Quaternion previousRotation;

	private EventInstance moveInstance;

	private float time;

	protected override void Awake()
	{
		base.Awake();
		rigidbody = GetComponent<Rigidbody>();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (moveInstance.isValid())
		{
			moveInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			moveInstance.release();
		}
	}

	private void FixedUpdate()
	{
		if (rigidbody == null)
		{
			return;
		}
		if (Quaternion.Angle(previousRotation, rigidbody.rotation) > 0.1f)
		{
			// previousRotation updates only past the threshold, so slow turns add up until they
			// exceed 0.1 degrees.
			previousRotation = rigidbody.rotation;
			if (!moveInstance.isValid())
			{
				moveInstance = RuntimeManager.CreateInstance(playOnMove);
				RuntimeManager.AttachInstanceToGameObject(moveInstance, transform, rigidbody);
				moveInstance.start();
				time = Time.time;
			}
			onUpdatedRotation?.Invoke();
		}
		else if (moveInstance.isValid() && Time.time - time >= 0.5f)
		{
			moveInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			moveInstance.release();
			moveInstance.clearHandle();
		}
	}

	public Rigidbody GetRigidbody()
	{
		return rigidbody;
	}
}
