/*
 * On the server, after each physics step, measures how far this platform moved and turned since
 * the last step and applies the same motion to every rigidbody it is carrying. Carried bodies are
 * found either from this object's own collisions or, when bUseSensors is set, from child
 * CarryRigidbodiesSensor triggers. Both routes feed OnSensorColliderEnter/Exit, which keep a map
 * from each body to the colliders touching it. A body is carried until its last contact leaves.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class CarryRigidbodies : MonoBehaviour
{
	[SerializeField]
	private bool bUseSensors;

	[SerializeField]
	private bool bDebug;

	private Vector3 lastPosition;

	private Quaternion lastRotation;

	private Rigidbody rigidbody;

	/// <summary>
	/// Key is the carried rigidbody; the value lists the colliders now touching it, so a body with
	/// several colliders stays carried until the last one exits.
	/// </summary>
	private Dictionary<Rigidbody, List<Collider>> rigidbodies = new Dictionary<Rigidbody, List<Collider>>();

	private void Awake()
	{
		rigidbody = GetComponent<Rigidbody>();
		// Started in Awake so the loop runs after every fixed update from the first frame on.
		StartCoroutine(StartLateFixedUpdate());
	}

	// Start is called before the first frame update
	private void Start()
	{
		// Seeds the reference position so the first delta is measured from the start pose, not
		// from the world origin.
		lastPosition = transform.position;
		if (!bUseSensors)
		{
			return;
		}
		// Each child sensor gets this as master and routes its trigger events here.
		CarryRigidbodiesSensor[] carryRigidbodiesSensors = GetComponentsInChildren<CarryRigidbodiesSensor>();
		foreach (CarryRigidbodiesSensor carryRigidbodiesSensor in carryRigidbodiesSensors)
		{
			carryRigidbodiesSensor.SetMaster(this);
		}
	}

	private IEnumerator StartLateFixedUpdate()
	{
		while (true)
		{
			// WaitForFixedUpdate resumes after the physics step, so each delta covers exactly one
			// step of platform motion.
			yield return new WaitForFixedUpdate();
			LateFixedUpdate();
		}
	}

	private void LateFixedUpdate()
	{
		if (!HawkNetworkManager.DefaultInstance.IsServer())
		{
			return;
		}
		Vector3 positionDelta;
		Quaternion rotationDelta;
		if (rigidbody)
		{
			positionDelta = rigidbody.position - lastPosition;
			// Rotation that turns the last pose into the current one; for example, yaw going from
			// 10° to 15° gives 5° about Y.
			rotationDelta = rigidbody.rotation * Quaternion.Inverse(lastRotation);
			// Reference pose is updated before the loop, so lastPosition below is the platform's
			// current position and serves as the pivot.
			lastPosition = rigidbody.position;
			lastRotation = rigidbody.rotation;
		}
		else
		{
			positionDelta = transform.position - lastPosition;
			rotationDelta = transform.rotation * Quaternion.Inverse(lastRotation);
			lastPosition = transform.position;
			lastRotation = transform.rotation;
		}
		string carriedNames = "";
		foreach (Rigidbody key in rigidbodies.Keys)
		{
			if (!key)
			{
				continue;
			}
			if (bDebug)
			{
				carriedNames = carriedNames + key.gameObject.name + " ";
			}
			// GetComponentsInChildren includes the key itself, so the carried body and any child
			// bodies all move.
			Rigidbody[] keyRigidbodies = key.GetComponentsInChildren<Rigidbody>();
			foreach (Rigidbody rigidbody in keyRigidbodies)
			{
				if (rigidbody)
				{
					// Applies the turn one axis at a time about the platform position using Euler
					// angles; eulerAngles lies in 0–360, so -5° reads as 355°, the same rotation.
					RotateRigidBodyAroundPoint(rigidbody, lastPosition, new Vector3(1f, 0f, 0f), rotationDelta.eulerAngles.x);
					RotateRigidBodyAroundPoint(rigidbody, lastPosition, new Vector3(0f, 1f, 0f), rotationDelta.eulerAngles.y);
					RotateRigidBodyAroundPoint(rigidbody, lastPosition, new Vector3(0f, 0f, 1f), rotationDelta.eulerAngles.z);
					rigidbody.MovePosition(rigidbody.position + positionDelta);
				}
			}
		}
		if (bDebug)
		{
			Debug.Log(carriedNames);
		}
	}

	/// <summary>
	/// Swings the body's offset from origin by angle about axis, then turns the body by the same
	/// amount. For example, a body at (2,0,0) rotated 90° about Y around (0,0,0) moves to (0,0,-2).
	/// </summary>
	private void RotateRigidBodyAroundPoint(Rigidbody rb, Vector3 origin, Vector3 axis, float angle)
	{
		Quaternion rotation = Quaternion.AngleAxis(angle, axis);
		rb.MovePosition(rotation * (rb.position - origin) + origin);
		rb.MoveRotation(rb.rotation * rotation);
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (!bUseSensors)
		{
			OnSensorColliderEnter(collision.collider);
		}
	}

	private void OnCollisionExit(Collision collision)
	{
		if (!bUseSensors)
		{
			OnSensorColliderExit(collision.collider);
		}
	}

	public void OnSensorColliderEnter(Collider collider)
	{
		Rigidbody rigidbodyFromCollider = GetRigidbodyFromCollider(collider);
		if (rigidbodyFromCollider)
		{
			Add(collider, rigidbodyFromCollider);
		}
	}

	public void OnSensorColliderExit(Collider collider)
	{
		Rigidbody rigidbodyFromCollider = GetRigidbodyFromCollider(collider);
		if (rigidbodyFromCollider)
		{
			Remove(collider, rigidbodyFromCollider);
		}
	}

	private Rigidbody GetRigidbodyFromCollider(Collider collider)
	{
		Rigidbody result = null;
		// A collider on a player maps to the rigidbody on its PlayerBody object rather than the
		// nearest rigidbody.
		PlayerBody playerBody = collider.GetComponentElseParent<PlayerBody>();
		if (playerBody)
		{
			result = playerBody.GetComponent<Rigidbody>();
		}
		else
		{
			result = collider.GetComponentElseParent<Rigidbody>();
		}
		return result;
	}

	private void Add(Collider affectingCollider, Rigidbody rigidbody)
	{
		// Clients keep no list, and the platform never carries its own rigidbody.
		if (!HawkNetworkManager.DefaultInstance.IsServer() || this.rigidbody == rigidbody)
		{
			return;
		}
		if (rigidbodies.TryGetValue(rigidbody, out var value))
		{
			// Each collider is recorded once per body.
			if (!value.Contains(affectingCollider))
			{
				value.Add(affectingCollider);
			}
		}
		else
		{
			rigidbodies.Add(rigidbody, new List<Collider> { affectingCollider });
		}
	}

	private void Remove(Collider affectingCollider, Rigidbody rigidbody)
	{
		if (HawkNetworkManager.DefaultInstance.IsServer() && !(this.rigidbody == rigidbody) && rigidbodies.TryGetValue(rigidbody, out var value))
		{
			value.Remove(affectingCollider);
			// Body stops being carried once no colliders remain.
			if (value.Count <= 0)
			{
				rigidbodies.Remove(rigidbody);
			}
		}
	}
}
