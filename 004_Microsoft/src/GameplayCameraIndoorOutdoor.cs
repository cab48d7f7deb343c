/*
 * Every 0.2 s, decides whether the camera is indoors. It does so either by casting four
 * upward-slanted rays against the Building and Road layers, or by reading an override component
 * found in the audio physics overlap. On each change, it starts or ends an FMOD inside snapshot
 * and raises onIndoors or onOutdoors. The override is refreshed through
 * GameplayCameraAudioPhysics.onColliderUpdate, so it changes at that component's rate rather than
 * this one's. Other components read the result through IsIndoors.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class GameplayCameraIndoorOutdoor : MonoBehaviour
{
	private const float RayInterval = 0.2f;

	// Events
	public System.Action onIndoors;
	public System.Action onOutdoors;

	// Properties
	[FMODUnity.EventRef]
	[SerializeField]
	private string locationInsideSound = "event:/Snapshots/Location_Inside";

	// Raycast
	private int layerMask;
	/// <summary>
	/// The handle is valid only while the inside snapshot is active.
	/// </summary>
	private EventInstance locationInsideEvent;
	private float rayTime;

	// Cached
	private GameplayCamera gameplayCamera;

	// State
	private bool bIndoors;

	// Physics
	private GameplayCameraAudioPhysics audioPhysics;
	private WobblySoundInsideOutsideOverride insideOutsideOverride;

	// Monobehaviour
	private void Awake()
	{
		layerMask = LayerMask.GetMask("Building", "Road");
		gameplayCamera = GetComponent<GameplayCamera>();
		audioPhysics = GetComponent<GameplayCameraAudioPhysics>();
		// A GameplayCameraAudioPhysics is needed on the same object for this subscription.
		audioPhysics.onColliderUpdate += OnColliderUpdate;
	}

	private void OnColliderUpdate(Collider[] buffer, int count)
	{
		insideOutsideOverride = null;
		// The override is reset first, so it applies only while an overlapping collider, trigger
		// or not, has one in its parents; the first match wins.
		for (int i = 0; i < count; ++i)
		{
			Collider collider = buffer[i];
			insideOutsideOverride = collider.GetComponentInParent<WobblySoundInsideOutsideOverride>();
			if (insideOutsideOverride)
			{
				break;
			}
		}
	}

	private void PlayLocationInsideEvent()
	{
		if (locationInsideEvent.isValid() || !gameplayCamera)
		{
			return;
		}

		locationInsideEvent = FMODUnity.RuntimeManager.CreateInstance(locationInsideSound);

		FMODUnity.StudioListener studioListener = gameplayCamera.GetStudioListener();
		if (studioListener)
		{
			// One bit per listener; for example, listener 2 gives mask 4, so the snapshot applies
			// only to this camera's listener.
			locationInsideEvent.setListenerMask((uint)(1 << studioListener.ListenerNumber));
		}

		locationInsideEvent.start();
	}

	private void StopLocationInsideEvent()
	{
		if (!locationInsideEvent.isValid())
		{
			return;
		}

		// triggerCue releases the event's sustain point so the snapshot plays out its ending.
		// release frees it afterward, and clearHandle lets the next PlayLocationInsideEvent create
		// a new one.
		locationInsideEvent.triggerCue();
		locationInsideEvent.release();
		locationInsideEvent.clearHandle();
	}

	private void Update()
	{
		if (Time.time - rayTime >= RayInterval)
		{
			rayTime = Time.time;

			// Starts true; each && short-circuits, so after the first miss no further rays are
			// cast. Indoors means all four rays, each about 31 degrees above horizontal, hit
			// something.
			bool bIsIndoors = true;

			if (!insideOutsideOverride)
			{
				// Recalculate if we're outside or inside
				Vector3 origin = transform.position;
				RaycastHit hit;

				bIsIndoors &= bIsIndoors && Raycast(origin, new Vector3(1, 0.6f, 0), out hit, Mathf.Infinity, layerMask, QueryTriggerInteraction.Collide);
				bIsIndoors &= bIsIndoors && Raycast(origin, new Vector3(-1, 0.6f, 0), out hit, Mathf.Infinity, layerMask, QueryTriggerInteraction.Collide);
				bIsIndoors &= bIsIndoors && Raycast(origin, new Vector3(0, 0.6f, 1), out hit, Mathf.Infinity, layerMask, QueryTriggerInteraction.Collide);
				bIsIndoors &= bIsIndoors && Raycast(origin, new Vector3(0, 0.6f, -1), out hit, Mathf.Infinity, layerMask, QueryTriggerInteraction.Collide);
			}
			else
			{
				// The override replaces the ray test completely.
				bIsIndoors = insideOutsideOverride.IsInside();
			}

			// Events fire only on transitions. Because bIndoors starts false, starting indoors
			// fires OnIndoors on the first check, while starting outdoors fires nothing.
			if (bIsIndoors)
			{
				if (!bIndoors)
				{
					bIndoors = true;
					OnIndoors();
				}
			}
			else
			{
				if (bIndoors)
				{
					bIndoors = false;
					OnOutdoors();
				}
			}
		}
	}

	private bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
	{
		bool bResult = Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
		if (bResult)
		{
			// Debug lines are only a visual aid: red to the hit point. A miss draws green along
			// the unnormalized direction, so its length is about 116.6 units.
			Debug.DrawLine(origin, hitInfo.point, Color.red);
			return bResult;
		}

		Debug.DrawLine(origin, origin + direction * 100.0f, Color.green);
		return bResult;
	}

	private void OnIndoors()
	{
		PlayLocationInsideEvent();

		// Call event
		if (onIndoors != null)
		{
			onIndoors();
		}
	}

	private void OnOutdoors()
	{
		StopLocationInsideEvent();

		// Call event
		if (onOutdoors != null)
		{
			onOutdoors();
		}
	}

	private void OnDestroy()
	{
		if (locationInsideEvent.isValid())
		{
			// Cut immediately on destroy, with no cue, so the snapshot does not outlive the
			// camera.
			locationInsideEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			locationInsideEvent.release();
			locationInsideEvent.clearHandle();
		}
	}

	// Functions
	public bool IsIndoors()
	{
		return bIndoors;
	}
}
