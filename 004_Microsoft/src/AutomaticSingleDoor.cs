/*
 * Moves a door between a closed and an open position when allowed objects enter or leave its
 * detection triggers, or when OpenDoor, CloseDoor, Set or Toggle are called. Only the server
 * decides state. OpenDoor and CloseDoor start a coroutine that broadcasts the change, flips
 * bIsOpen, mirrors progress and enables the component so FixedUpdate moves the door. FixedUpdate
 * disables the component when travel ends, then replays any request recorded in bPending and
 * bPendOpening. The moving state is pushed to clients by RPC and drives the looping FMOD sound,
 * the stop sound and onMovingChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class AutomaticSingleDoor : AutomaticDoor, IHawkNetworkSubBehaviour
{
	/// <summary>
	/// Raised with the new moving state on the server and on clients, after the loop sound has been
	/// started or stopped.
	/// </summary>
	public Action<bool> onMovingChanged;
	public Action onPreOpen;
	public Action onPreClose;

	[SerializeField]
	private float openDistance = 1.5f;

	[SerializeField]
	private bool bUseDetection = true;

	[SerializeField]
	private Vector3 closedDirection = Vector3.forward;

	[SerializeField]
	private float doorSpeed = 1.0f;

	[SerializeField]
	private ColliderTriggerEvent[] detectionEvents;

	[SerializeField]
	private Transform door;

	[SerializeField]
	private LayerMask allowedMask;

	[SerializeField]
	private bool bWaitTillDoorHasFinishedMoving;

	/// <summary>
	/// Starting state set in the inspector; it decides which endpoint is taken from the door's
	/// current position.
	/// </summary>
	[SerializeField]
	private bool bIsOpen = false;

	[SerializeField]
	private float openDelay;

	[SerializeField]
	private float closeDelay;

	[SerializeField, TooltipAttribute("When door is opening (Should be a oneshot)"), EventRef]
	private string openSoundStr;
	
	[SerializeField, TooltipAttribute("When door is closing (Should be a oneshot)"), EventRef]
	private string closeSoundStr;

	[SerializeField, TooltipAttribute("When door has stopped moving (Should be a oneshot)"), EventRef]
	private string stopSoundStr;

	[SerializeField, TooltipAttribute("When door is moving (Should be a looping sound)"), EventRef]
	private string loopSoundStr;

	[SerializeField]
	private bool bLoopTriggerCue;

	[SerializeField]
	private BaseParticle[] openParticles;

	/// <summary>
	/// RPC ids assigned in RegisterRPCs; they must be registered before any SendRPC uses them.
	/// </summary>
	private byte RPC_CLIENT_SET_MOVING;
	private byte RPC_CLIENT_SET_OPEN;

	private Vector3 doorClosedPosition;
	private Vector3 doorOpenPosition;

	private HawkNetworkObject networkObject;

	private List<GameObject> objectsInTrigger = new List<GameObject>();

	/// <summary>
	/// 0 at the start of the current travel, 1 at its end; starting at 1 means the first open or
	/// close mirrors it to 0.
	/// </summary>
	private float progress = 1.0f;

	private bool bMoving = false;

	/// <summary>
	/// bPending marks a request not yet carried out and bPendOpening gives its direction;
	/// FixedUpdate consumes them when travel ends.
	/// </summary>
	private bool bPendOpening = false;
	private bool bPending = false;

	private bool bIsLocked = false;

	private EventInstance loopSoundInstance;

	private Coroutine openCloseCoroutine;

	private Rigidbody doorRigidbody;

	//========================================================================================================================
	public void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
		RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
	}

	//========================================================================================================================
	public void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;

		if (detectionEvents != null)
		{
			for (int i = 0; i < detectionEvents.Length; i++)
			{
				detectionEvents[i].onTriggerEnter.AddListener(OnTriggerEntered);
				detectionEvents[i].onTriggerExit.AddListener(OnTriggerExited);
			}
		}

		if (door)
		{
			doorRigidbody = door.GetComponent<Rigidbody>();
			// Example: a closed door at local (0,0,0) with closedDirection forward and
			// openDistance 1.5 gets an open position of (0,0,1.5); a door that starts open gets
			// its closed position 1.5 units back instead.
			if (!bIsOpen)
			{
				doorClosedPosition = door.localPosition;
				doorOpenPosition = doorClosedPosition + (closedDirection * openDistance);
			}
			else
			{
				doorOpenPosition = door.localPosition;
				doorClosedPosition = doorOpenPosition - (closedDirection * openDistance);
			}

			if (doorRigidbody)
			{
				// Rigidbody.MovePosition takes world positions, so with a rigidbody both endpoints
				// are converted once from the parent's space; without one, FixedUpdate writes
				// localPosition and the local values stay.
				doorClosedPosition = door.transform.parent.TransformPoint(doorClosedPosition);
				doorOpenPosition = door.transform.parent.TransformPoint(doorOpenPosition);
			}
		}

		var lockable = GetComponent<BuyableHouseLock>();
		if (lockable)
		{
			// The onLocked event only reports later changes, so a lock set before this point is
			// applied here.
			if (lockable.IsLocked())
			{
				Lock();
			}
			lockable.onLocked += Lock;
			lockable.onUnlocked += Unlock;
		}
	}

	//========================================================================================================================
	public void NetworkPost(HawkNetworkObject networkObject)
	{

	}

	//========================================================================================================================
	void OnDestroy()
	{
		if (loopSoundInstance.isValid())
		{
			loopSoundInstance.stop(STOP_MODE.IMMEDIATE);
			loopSoundInstance.release();
		}
	}

	//========================================================================================================================
	void FixedUpdate()
	{
		if (networkObject == null)
		{
			return;
		}

		// FixedUpdate only runs while the component is enabled. The coroutines enable it and
		// reaching the end disables it, so the door is driven only during travel.
		if (networkObject.IsServer())
		{
			progress += Time.fixedDeltaTime * doorSpeed;

			if (doorRigidbody)
			{
				if (bIsOpen)
				{
					doorRigidbody.MovePosition(Vector3.Lerp(doorClosedPosition, doorOpenPosition, progress));
				}
				else
				{
					doorRigidbody.MovePosition(Vector3.Lerp(doorOpenPosition, doorClosedPosition, progress));
				}
			}
			else
			{
				if (bIsOpen)
				{
					door.localPosition = Vector3.Lerp(doorClosedPosition, doorOpenPosition, progress);
				}
				else
				{
					door.localPosition = Vector3.Lerp(doorOpenPosition, doorClosedPosition, progress);
				}
			}

			if (progress >= 1.0f)
			{
				enabled = false;
				SetMoving(false);

				// With bWaitTillDoorHasFinishedMoving, requests made during travel only set
				// bPending, and they are replayed here. The IsOpen checks skip a request the door
				// already satisfies. The flag that the replayed call sets again is cleared right
				// after it.
				if (bPending)
				{
					if (bPendOpening)
					{
						if (!IsOpen())
						{
							OpenDoor();
						}
					}
					else
					{
						if (IsOpen())
						{
							CloseDoor();
						}
					}

					bPending = false;
				}
			}
		}
	}

	//========================================================================================================================
	public void Lock()
	{
		bIsLocked = true;
		// Closing through the exit path keeps objectsInTrigger, so Unlock can reopen for anyone
		// still inside; with bUseDetection off, locking does not close the door.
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
		if (bUseDetection)
		{
			OpenDoor();
		}
	}

	//========================================================================================================================
	private void OnLastTriggerExited()
	{
		if (bUseDetection)
		{
			CloseDoor();
		}
	}

	//========================================================================================================================
	public void ToggleDoor()
	{
		if (IsOpen())
		{
			CloseDoor();
		}
		else
		{
			OpenDoor();
		}
	}

	//========================================================================================================================
	public void OpenDoor()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// A locked door refuses to open and leaves any pending request as it was; an open,
		// unlocked door only cancels a pending close.
		if (bIsOpen || bIsLocked)
		{
			if (bIsOpen && !bIsLocked)
			{
				bPending = false;
			}
			return;
		}

		bPendOpening = true;
		bPending = true;

		// enabled is true only during travel, so with this option the request waits for
		// FixedUpdate to replay it.
		if (bWaitTillDoorHasFinishedMoving && enabled)
		{
			return;
		}

		// Stopping the earlier coroutine keeps its delayed SetMoving from firing after this newer
		// request.
		if (openCloseCoroutine != null)
		{
			StopCoroutine(openCloseCoroutine);
		}

		openCloseCoroutine = StartCoroutine(DelayToOpenDoor());
	}

	//========================================================================================================================
	public void CloseDoor()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// Closing is not blocked by the lock, which is how Lock shuts an open door.
		if (!bIsOpen)
		{
			return;
		}

		bPendOpening = false;
		bPending = true;

		if (bWaitTillDoorHasFinishedMoving && enabled)
		{
			return;
		}

		if (openCloseCoroutine != null)
		{
			StopCoroutine(openCloseCoroutine);
		}

		openCloseCoroutine = StartCoroutine(DelayToCloseDoor());
	}

	public override void Set(bool bValue)
	{
		if (bValue)
		{
			OpenDoor();
		} else
		{
			CloseDoor();
		}
	}

	public override void Toggle()
	{
		Set(!IsOpen());
	}

	//========================================================================================================================
	public override bool HasFinished()
	{
		return progress >= 1.0f;
	}

	//========================================================================================================================
	private IEnumerator DelayToOpenDoor()
	{
		// RPCRecievers.All includes the server, so the open sound and particles play on every peer
		// when the decision is made.
		networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, true);
		bIsOpen = true;
		enabled = true;
		progress = 1.0f - progress;

		// FixedUpdate already moves the door during this wait; the delay only postpones SetMoving,
		// which starts the loop sound and raises onMovingChanged. The enabled check skips that
		// call if travel finished first.
		yield return new WaitForSeconds(openDelay);
		if (enabled)
		{
			SetMoving(true);
		}
	}

	//========================================================================================================================
	private IEnumerator DelayToCloseDoor()
	{
		networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, false);
		bIsOpen = false;
		enabled = true;
		progress = 1.0f - progress;

		yield return new WaitForSeconds(closeDelay);
		if (enabled)
		{
			SetMoving(true);
		}
	}

	//========================================================================================================================
	private void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
	{
		if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
		{
			return;
		}

		if (!objectsInTrigger.Contains(collider.gameObject))
		{
			// IsAllowedToOpen is checked before counting, so rejected colliders never open the
			// door; the exit handler applies the same check so that entries and exits stay
			// matched.
			if (!IsAllowedToOpen(collider))
			{
				return;
			}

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

		if (!IsAllowedToOpen(collider))
		{
			return;
		}

		// Destroyed occupants fail the Unity null check and are purged too, so they cannot hold
		// the door open.
		if (objectsInTrigger.RemoveAll(x => { return !x || x == collider.gameObject; }) > 0)
		{
			if (objectsInTrigger.Count == 0)
			{
				OnLastTriggerExited();
			}
		}
	}

	//========================================================================================================================
	private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
	{
		// SetMoving has already applied the change on the server and sends only to Others; this
		// guard stops the server from applying it twice.
		if (networkObject.IsServer())
		{
			return;
		}

		bool bMoving = reader.ReadBoolean();
		SetMoving_Internal(bMoving);
	}

	//========================================================================================================================
	private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
	{
		// There is no server guard here, so the server receives this RPC too and plays the same
		// sounds and particles.
		bool bIsOpen = reader.ReadBoolean();
		if (bIsOpen)
		{
			onPreOpen?.Invoke();
			if (!string.IsNullOrEmpty(openSoundStr))
			{
				RuntimeManager.PlayOneShot(openSoundStr, transform.position);
			}

			if (openParticles != null)
			{
				for (int i = 0; i < openParticles.Length; i++)
				{
					openParticles[i].Play();
				}
			}
		}
		else
		{
			onPreClose?.Invoke();
			if (!string.IsNullOrEmpty(closeSoundStr))
			{
				RuntimeManager.PlayOneShot(closeSoundStr, transform.position);
			}
		}
	}

	//========================================================================================================================
	private void SetMoving(bool bMoving)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// Repeated calls with the same state send no RPC and replay no sounds.
		if (this.bMoving == bMoving)
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.Others, bMoving);

		SetMoving_Internal(bMoving);
	}

	//========================================================================================================================
	private void SetMoving_Internal(bool bMoving)
	{
		this.bMoving = bMoving;

		if (bMoving)
		{
			//Started Moving
			if (!loopSoundInstance.isValid() && !string.IsNullOrEmpty(loopSoundStr))
			{
				// A new loop is created only when none is valid, so a repeated start does not
				// layer a second instance.
				loopSoundInstance = RuntimeManager.CreateInstance(loopSoundStr);
				loopSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
				loopSoundInstance.start();
			}
		}
		else
		{
			if (loopSoundInstance.isValid())
			{
				//Stopped Moving
				if (bLoopTriggerCue)
				{
					// triggerCue lets the event play on past its sustain point to its own ending,
					// instead of being faded out.
					loopSoundInstance.triggerCue();
				}
				else
				{
					loopSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
				}
				// release and clearHandle make isValid false, so the next start creates a fresh
				// instance and OnDestroy skips a stopped one.
				loopSoundInstance.release();
				loopSoundInstance.clearHandle();
			}

			// The stop one-shot plays each time moving turns off, even if no loop was playing.
			if (!string.IsNullOrEmpty(stopSoundStr))
			{
				RuntimeManager.PlayOneShot(stopSoundStr, transform.position);
			}
		}

		onMovingChanged?.Invoke(bMoving);
	}

	//========================================================================================================================
	public bool IsOpen()
	{
		return bIsOpen;
	}

	//========================================================================================================================
	public GameObject GetGameObject()
	{
		return gameObject;
	}
}
