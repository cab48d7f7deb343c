/*
 * Calls WakeUp on the cached Rigidbody every physics step, so it never falls asleep.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class NeverSleepRigidbody : MonoBehaviour {
  void Awake() {
    rigidbody = GetComponent<Rigidbody>();
  }
  void FixedUpdate() {
    if (rigidbody)
      rigidbody.WakeUp();
  }
  Rigidbody rigidbody;
}
