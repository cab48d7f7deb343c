/*
 * Every 0.1 s of fixed time, overlaps a tiny sphere at the camera against the Audio layer and
 * tracks which WobblyAudioCameraTrigger components the camera is inside. Triggers that newly
 * appear get CameraEntered, and those no longer found get CameraExited. OnDestroy sends
 * CameraExited to every trigger still entered. After each pass, the raw hit buffer and count go to
 * onColliderUpdate subscribers.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class GameplayCameraAudioPhysics : MonoBehaviour
{
	public delegate void GameplayCameraAudioPhysicsColliderUpdate(Collider[] buffer, int count);

	private const float UpdateAudioPhysicsInterval = 0.1f;
	/// <summary>
	/// With a 0.01 radius, the query works almost as a point test.
	/// </summary>
	private const float SphereRadius = 0.01f;

	private float fixedTime;

	// Properties
	public GameplayCameraAudioPhysicsColliderUpdate onColliderUpdate;

	// Physics
	private Collider[] colliderBuffer = new Collider[200];
	private int physicsLayerMask;

	// Trigger Management
	private HashSet<WobblyAudioCameraTrigger> enteredTriggers = new HashSet<WobblyAudioCameraTrigger>();
	/// <summary>
	/// currentTriggers is rebuilt on every pass, while enteredTriggers persists; comparing the two
	/// gives the enter and exit calls.
	/// </summary>
	private HashSet<WobblyAudioCameraTrigger> currentTriggers = new HashSet<WobblyAudioCameraTrigger>();
	/// <summary>
	/// A reused list, so GetComponentsInParent does not allocate on each collider.
	/// </summary>
	private List<WobblyAudioCameraTrigger> cacheTriggers = new List<WobblyAudioCameraTrigger>();

	// Functions
	private System.Predicate<WobblyAudioCameraTrigger> removeCallback;

	// Cached
	private GameplayCamera gameplayCamera;

	// Monobehaviour
	private void Start()
	{
		physicsLayerMask = LayerMask.GetMask("Audio");
		// The method group is cached once, so RemoveWhere does not get a newly allocated delegate
		// on each pass.
		removeCallback = RemoveNonCurrentTriggers;
		gameplayCamera = GetComponent<GameplayCamera>();
	}

	private void FixedUpdate()
	{
		UpdateAudioPhysics();
	}

	private void OnDestroy()
	{
		RemoveAllTriggers();
	}

	private void UpdateAudioPhysics()
	{
		if (Time.fixedTime - fixedTime >= UpdateAudioPhysicsInterval)
		{
			fixedTime = Time.fixedTime;

			// Check which triggers are affecting the location
			int results = Physics.OverlapSphereNonAlloc(transform.position, SphereRadius, colliderBuffer, physicsLayerMask, QueryTriggerInteraction.Collide);
			currentTriggers.Clear();

			for (int i = 0; i < results; ++i)
			{
				Collider collider = colliderBuffer[i];
				// Only trigger colliders produce enter and exit; solid colliders are still passed
				// to onColliderUpdate below.
				if (collider.isTrigger)
				{
					cacheTriggers.Clear();
					// Inactive objects are excluded. The HashSet merges duplicates when several
					// colliders lead to the same trigger.
					collider.GetComponentsInParent(false, cacheTriggers);
					foreach (WobblyAudioCameraTrigger trigger in cacheTriggers)
					{
						currentTriggers.Add(trigger);
					}
				}
			}

			// Remove triggers we no longer inside
			enteredTriggers.RemoveWhere(removeCallback);

			// Check which trigger we've entered
			foreach (WobblyAudioCameraTrigger currentTrigger in currentTriggers)
			{
				// Add is true only for a trigger not already entered, so CameraEntered fires once
				// per stay.
				if (enteredTriggers.Add(currentTrigger))
				{
					currentTrigger.CameraEntered(gameplayCamera);
				}
			}

			if (onColliderUpdate != null)
			{
				// The buffer may still hold entries past count from earlier passes, so subscribers
				// must read only the first count.
				onColliderUpdate(colliderBuffer, results);
			}
		}
	}

	private bool RemoveNonCurrentTriggers(WobblyAudioCameraTrigger trigger)
	{
		if (!currentTriggers.Contains(trigger))
		{
			// The Unity bool check skips destroyed triggers, which are dropped from the set
			// without a callback.
			if (trigger)  // If it exists
			{
				trigger.CameraExited(gameplayCamera);
			}

			return true;
		}

		return false;
	}

	private void RemoveAllTriggers()
	{
		// Remove triggers we no longer inside
		foreach (WobblyAudioCameraTrigger trigger in enteredTriggers)
		{
			if (trigger)  // If it exists
			{
				trigger.CameraExited(gameplayCamera);
			}
		}
		// Cleared after the loop, because changing a HashSet while enumerating it throws.
		enteredTriggers.Clear();
	}
}
