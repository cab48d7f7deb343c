/*
 * Slides a kinematic door rigidbody along its right axis when objects on allowed layers enter the
 * linked trigger volumes, and slides it back once the last one leaves. The trigger callbacks and
 * the BuyableHouseLock events only change bIsOpen, bIsMoving and progress. FixedUpdate then moves
 * the door, on the server only. A reversal in mid-travel keeps the door where it is, because
 * progress is mirrored before the opposite lerp starts.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
[RequireComponent(typeof(BuyableHouseLock))]
public class AutomaticGate : HawkNetworkBehaviour
{
	/// <summary>
	/// Progress units per second, so a full open or close takes one second of fixed time.
	/// </summary>
	private const float DoorSpeed = 1.0f;

	[SerializeField]
	private float openDistance = 10.0f;

	[SerializeField]
	private ColliderTriggerEvent[] detectionEvents;

	[SerializeField]
	private Rigidbody doorRigidbody;

	[SerializeField]
	private LayerMask allowedMask;


	private bool bIsOpen = false;
	private bool bIsMoving = false;
	private bool bIsLocked = false;

	private List<GameObject> objectsInTrigger = new List<GameObject>();

	/// <summary>
	/// Fraction of the current travel, from 0 at its start point to 1 at its end; it starts at 1 so
	/// the first mirror in OnFirstTriggerEntered yields 0.
	/// </summary>
	private float progress = 1.0f;

	private Vector3 orignalDoorPosition;
	private Vector3 openDoorPosition;

	//========================================================================================================================
	protected override void Awake()
	{
		base.Awake();

		if (detectionEvents != null)
		{
			for (int i = 0; i < detectionEvents.Length; i++)
			{
				detectionEvents[i].onTriggerEnter.AddListener(OnTriggerEntered);
				detectionEvents[i].onTriggerExit.AddListener(OnTriggerExited);
			}
		}

		if (doorRigidbody)
		{
			doorRigidbody.isKinematic = true;
			orignalDoorPosition = doorRigidbody.position;
			// Both endpoints are world positions captured once here; with openDistance 10 the open
			// position lies 10 units along the door's right axis.
			openDoorPosition = orignalDoorPosition + doorRigidbody.transform.right * openDistance;
		}

		var lockable = GetComponent<BuyableHouseLock>();
		if (lockable)
		{
			lockable.onLocked += Lock;
			lockable.onUnlocked += Unlock;
		}
	}

	//========================================================================================================================
	void FixedUpdate()
	{
		if (networkObject == null)
		{
			return;
		}

		if (bIsMoving)
		{
			if (networkObject.IsServer())
			{
				progress += Time.fixedDeltaTime * DoorSpeed;

				if (bIsOpen)
				{
					doorRigidbody.MovePosition(Vector3.Lerp(orignalDoorPosition, openDoorPosition, progress));
				}
				else
				{
					doorRigidbody.MovePosition(Vector3.Lerp(openDoorPosition, orignalDoorPosition, progress));
				}

				// progress can overshoot 1 by part of a step, but Vector3.Lerp clamps t, so the
				// door still lands exactly on its end point.
				if (progress >= 1.0f)
				{
					bIsMoving = false;
				}
			}
		}
	}

	//========================================================================================================================
	public void Lock()
	{
		bIsLocked = true;
		// Closing through the exit path leaves objectsInTrigger untouched, so Unlock can still
		// tell whether anyone is inside.
		OnLastTriggerExited();
	}

	//========================================================================================================================
	public void Unlock()
	{
		bIsLocked = false;

		if (objectsInTrigger.Count > 0)
		{
			OnFirstTriggerEntered();
		}
	}

	//========================================================================================================================
	private void OnFirstTriggerEntered()
	{
		if (!bIsOpen && !bIsLocked)
		{
			// Mirroring keeps a reversal smooth: closing interrupted at progress 0.3 becomes 0.7
			// here, and Lerp(closed, open, 0.7) is the same point as Lerp(open, closed, 0.3).
			progress = 1.0f - progress;
			bIsOpen = true;
			// While locked the gate stays shut; Unlock opens it for anyone still inside.
			bIsMoving = !bIsLocked;
		}
	}

	//========================================================================================================================
	private void OnLastTriggerExited()
	{
		if (bIsOpen)
		{
			bIsOpen = false;
			bIsMoving = true;
			progress = 1.0f - progress;
		}
	}

	//========================================================================================================================
	private void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
	{

		if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
		{
			return;
		}

		// An object is counted once, and only the change from zero to one occupant opens the gate.
		if (!objectsInTrigger.Contains(collider.gameObject))
		{
			objectsInTrigger.Add(collider.gameObject);

			if (objectsInTrigger.Count == 1)
			{
				OnFirstTriggerEntered();
			}
		}
	}

	//========================================================================================================================
	private void OnTriggerExited(ColliderTriggerEvent triggetEvent, Collider collider)
	{
		if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
		{
			return;
		}

		// RemoveAll also drops entries whose objects were destroyed (they fail the Unity null
		// check), so a destroyed occupant cannot hold the gate open.
		if (objectsInTrigger.RemoveAll(x => { return !x || x == collider.gameObject; }) > 0)
		{
			if (objectsInTrigger.Count == 0)
			{
				OnLastTriggerExited();
			}
		}
	}
}
