/*
 * Opens and closes a vehicle's hinged door by sliding the hinge spring's target angle toward the
 * joint's upper or lower limit. ToggleDoor flips the direction and enables the component.
 * FixedUpdate moves the target only on the server and disables itself once a limit is reached.
 * OnReplacement copies the door state onto a replacement network object.
 */
using UnityEngine;

[RequireComponent(typeof(PlayerVehicleRoad))]
[DisallowMultipleComponent]
public class PlayerVehicleEstate : MonoBehaviour {
	[SerializeField] private HingeJoint doorJoint = null;
	private const float DoorSpeed = 200.0f;

	private PlayerVehicle playerVehicle = null;
	private bool bIsOpening = false;
	private bool bIsMoving = false;

	private JointSpring spring;

	private void Awake() {
		playerVehicle = GetComponent<PlayerVehicle>();
		if( doorJoint ) {
			spring = doorJoint.spring;
		}

		WorldDynamicObject replacedNetworkObject = GetComponent<WorldDynamicObject>();
		if( replacedNetworkObject ) {
			replacedNetworkObject.onReplacement += this.OnReplacement;
		}
		// Starts disabled, so FixedUpdate runs only after ToggleDoor.
		enabled = false;
	}

	private void FixedUpdate() {
		if( !bIsMoving || !playerVehicle || playerVehicle.networkObject == null || !playerVehicle.networkObject.IsServer() ) {
			return;
		}

		if( !doorJoint ) {
			return;
		}

		if( bIsOpening ) {
			// Moves DoorSpeed units per second. With a 0.02 s fixed step the target moves 4 per
			// step, so going from 0 to a limit of 90 takes 23 steps.
			spring.targetPosition = Mathf.MoveTowards( spring.targetPosition, doorJoint.limits.max, Time.fixedDeltaTime * DoorSpeed );
			// IsDoorOpened reads the joint's spring, which still holds the previous step's target,
			// so the stop is detected one step after the limit is reached.
			bIsMoving = !IsDoorOpened();
		} else {
			spring.targetPosition = Mathf.MoveTowards( spring.targetPosition, doorJoint.limits.min, Time.fixedDeltaTime * DoorSpeed );
			bIsMoving = !IsDoorClosed();
		}
		spring.targetPosition = Mathf.Clamp( spring.targetPosition, doorJoint.limits.min, doorJoint.limits.max );
		doorJoint.spring = spring;

		if( !bIsMoving ) {
			enabled = false;
		}
	}

	public bool IsDoorOpened() {
		if( doorJoint ) {
			// Compares truncated integers, so a target of 89.7 counts as open for a max limit of
			// 89.2.
			return (int)doorJoint.spring.targetPosition == (int)doorJoint.limits.max;
		}
		return false;
	}

	public bool IsDoorClosed() {
		if( doorJoint ) {
			return (int)doorJoint.spring.targetPosition == (int)doorJoint.limits.min;
		}
		return false;
	}

	public void ToggleDoor() {
		bIsMoving = true;
		// Toggling mid-move reverses from the current target instead of restarting.
		bIsOpening = !bIsOpening;
		enabled = true;
	}

	private void OnReplacement( HawkNetworking.HawkNetworkObject replacementObject ) {
		HawkNetworking.HawkNetworkBehaviour netBehaviour = replacementObject.GetNetworkBehaviour();
		if( netBehaviour ) {
			PlayerVehicleEstate estate = netBehaviour.GetComponent<PlayerVehicleEstate>();
			if( estate && doorJoint ) {
				estate.doorJoint.spring = spring;
				estate.spring = spring;
				estate.bIsOpening = bIsOpening;
				estate.doorJoint.transform.localRotation = doorJoint.transform.localRotation;
			}
		}
	}
}
