/*
 * Spins the object about its vertical axis at 50 degrees per second, but only where its
 * DynamicObject's network object reports being the server, writing the rotation straight onto the
 * rigidbody's transform.
 */
using HawkNetworking;
using UnityEngine;

public class MerryGoRound : MonoBehaviour {

	private const float RotationSpeed = 50f;

	private Rigidbody rigidbody;

	private float yRotation;

	private DynamicObject dynamicObject;

	private void Awake() {
		rigidbody = GetComponent<Rigidbody>();
		dynamicObject = GetComponent<DynamicObject>();
	}

	private void Update() {
		if (dynamicObject && dynamicObject.networkObject != null && dynamicObject.networkObject.IsServer()) {
			yRotation += Time.deltaTime * RotationSpeed;
			rigidbody.transform.rotation = Quaternion.Euler(0f, yRotation, 0f);
		}
	}

}
