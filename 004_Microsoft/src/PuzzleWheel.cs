/*
 * Makes this wheel follow the rotation of a PuzzleWheelRotator found through a GUID string. Start
 * resolves the GUID through GUIDComponentManager, both at once and on later assignment, and
 * subscribes to the rotator's onUpdatedRotation. Each notification re-enables the component, which
 * copies startRotation times the rotator's rotation once and then disables itself again. The
 * server moves the rigidbody with MoveRotation in FixedUpdate; other peers set the transform
 * directly in Update.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleWheel : MonoBehaviour
{
	[SerializeField]
	private string wheelRotatorGuidStr;

	private PuzzleWheelRotator rotator;

	private Rigidbody rigidbody;

	private Quaternion startRotation;

	private System.Guid wheelRotatorGuid;

	private void Start()
	{
		rigidbody = GetComponent<Rigidbody>();
		startRotation = transform.rotation;
		System.Guid.TryParse(wheelRotatorGuidStr, out wheelRotatorGuid);
		if (UnitySingleton<GUIDComponentManager>.Instance)
		{
			GUIDComponent firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(wheelRotatorGuid);
			if (firstGUIDComponent)
			{
				OnAssigned(firstGUIDComponent);
			}
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(wheelRotatorGuid, OnAssigned);
		}
	}

	private void OnDestroy()
	{
		if (UnitySingleton<GUIDComponentManager>.InstanceExists)
		{
			UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(wheelRotatorGuid, OnAssigned);
		}
		if (rotator)
		{
			rotator.onUpdatedRotation -= OnUpdatedRotation;
		}
	}

	private void OnAssigned(GUIDComponent component)
	{
		// The callback can arrive after this object is destroyed; the Unity null check keeps it
		// from touching a dead component.
		if (this)
		{
			rotator = component.GetComponent<PuzzleWheelRotator>();
			if (rotator)
			{
				rotator.onUpdatedRotation += OnUpdatedRotation;
			}
			enabled = true;
		}
	}

	private void OnUpdatedRotation()
	{
		enabled = true;
	}

	private void FixedUpdate()
	{
		if (!HawkNetworkManager.DefaultInstance.IsServer())
		{
			return;
		}
		if (rotator)
		{
			Rigidbody rigidbody = rotator.GetRigidbody();
			if (rigidbody && this.rigidbody)
			{
				// Multiplying by startRotation keeps the wheel's own starting orientation as the
				// base for the rotator's turn.
				this.rigidbody.MoveRotation(startRotation * rigidbody.rotation);
			}
		}
		enabled = false;
	}

	private void Update()
	{
		if (HawkNetworkManager.DefaultInstance.IsServer())
		{
			return;
		}
		if (rotator)
		{
			Rigidbody rigidbody = rotator.GetRigidbody();
			if (rigidbody && this.rigidbody)
			{
				this.rigidbody.transform.rotation = startRotation * rigidbody.transform.rotation;
			}
		}
		enabled = false;
	}
}
