/*
 * Forces the rigidbody's velocity to the serialized value every physics step.
 */
using UnityEngine;

public class TestPhysicsVelocity : MonoBehaviour {

	[SerializeField]
	private Vector3 velocity;
	
	private void FixedUpdate() {
		GetComponent<Rigidbody>().velocity = velocity;
	}
}
