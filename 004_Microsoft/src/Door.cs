/*
 * Holds a hinged door still while its BuyableHouseLock is locked, and releases it to the hinge
 * spring when unlocked. Setup captures the rest rotation and position once. Lock drives the hinge
 * with a stiff spring, snaps the door back to that rotation and makes the body kinematic. Unlock
 * restores the original spring and physics. Disabling the component returns the door to the
 * captured pose.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HingeJoint))]
public class Door : HawkNetworkSubBehaviour
{
	private HingeJoint hingeJoint;
	private Rigidbody rigidbody;
	private JointSpring openDrive;
	private JointSpring lockDrive;
	private Quaternion lockedRotation;
	private Vector3 startLocalPosition;
	private bool bSetup;

	private void Start()
	{
		// Setup is guarded by bSetup and called from every entry point, because Start, OnDisable,
		// NetworkStart, Lock or Unlock may run first; the first call fixes the pose the door
		// returns to.
		Setup();
	}

	void OnDisable()
	{
		Setup();
		transform.rotation = rigidbody.rotation = lockedRotation;
		transform.localPosition = startLocalPosition;
	}

	//========================================================================================================================
	private void Reset()
	{
		// Reset runs when the component is added or reset in the editor, so the lock this door
		// listens to is present.
		if (!GetComponent<BuyableHouseLock>())
		{
			gameObject.AddComponent<BuyableHouseLock>();
		}
	}

	//========================================================================================================================
	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		Setup();

		hingeJoint = GetComponent<HingeJoint>();
		if (hingeJoint != null)
		{
			// JointSpring is a struct, so openDrive keeps the original values while lockDrive is
			// edited.
			openDrive = hingeJoint.spring;
			lockDrive = openDrive;
			lockDrive.spring = float.PositiveInfinity;
			lockDrive.damper = 1000.0f;
		}

		var lockable = GetComponent<BuyableHouseLock>();
		if (lockable)
		{
			if (lockable.IsLocked())
			{
				Lock();
			}
			else
			{
				Unlock();
			}
			lockable.onLocked += Lock;
			lockable.onUnlocked += Unlock;
		}

	}

	//========================================================================================================================
	private void Setup()
	{
		if (bSetup) return;

		bSetup = true;

		rigidbody = GetComponent<Rigidbody>();
		lockedRotation = rigidbody.rotation;
		startLocalPosition = transform.localPosition;
		rigidbody.Sleep();
		rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
	}

	//========================================================================================================================
	public void Unlock()
	{
		Setup();
		// hingeJoint is set only in NetworkStart, so calls made before it change only the
		// rigidbody.
		if (hingeJoint) hingeJoint.spring = openDrive;

		var rigidbody = GetComponent<Rigidbody>();
		if (rigidbody) rigidbody.isKinematic = false;
	}

	//========================================================================================================================
	public void Lock()
	{
		Setup();

		if (hingeJoint) hingeJoint.spring = lockDrive;

		var rigidbody = GetComponent<Rigidbody>();
		if (rigidbody)
		{
			rigidbody.rotation = lockedRotation;
			rigidbody.transform.rotation = lockedRotation;
			rigidbody.isKinematic = true;
		}
	}

	//========================================================================================================================
	public Rigidbody GetRigidbody()
	{
		return rigidbody;
	}
}
