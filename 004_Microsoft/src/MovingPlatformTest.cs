/*
 * Each physics step on the server only, this moves the rigidbody platform by a sinusoidal offset
 * on every enabled axis, so it sways back and forth around its starting point.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(StaticObject))]
public class MovingPlatformTest : MonoBehaviour {
	private Rigidbody rb;

	private float t;

	public StaticObject staticObject;

	public bool bRight = true;

	public bool bForward = true;

	public bool bUp = true;

	private void Start() {
		rb = GetComponent<Rigidbody>();
		staticObject = GetComponent<StaticObject>();
	}

	private void FixedUpdate() {
		if (staticObject && staticObject.networkObject != null && staticObject.networkObject.IsServer()) {
			t += Time.fixedDeltaTime;
			Vector3 movePos = rb.position;

			if (bRight) {
				// Per-step offsets of cos(t) times 5 per second add up to about 5 sin(t), so the
				// platform swings up to 5 units either side; the Sin axes drift between 0 and 10
				// units.
				movePos += Vector3.right * Mathf.Cos(t) * Time.fixedDeltaTime * 5f;
			}
			if (bForward) {
				movePos += Vector3.forward * Mathf.Sin(t) * Time.fixedDeltaTime * 5f;
			}
			if (bUp) {
				movePos += Vector3.up * Mathf.Sin(t) * Time.fixedDeltaTime * 5f;
			}

			rb.MovePosition(movePos);
		}
	}
}
