/*
 * When destroyed, passes the Rigidbody cached in Awake (null if none) to onDestroyed subscribers.
 */
using UnityEngine;

public class RigidbodyTriggerEvent_Rigidbody : MonoBehaviour {
  public event System.Action<Rigidbody> onDestroyed;

  void Awake() {
    rigidbody = GetComponent<Rigidbody>();
  }

  void OnDestroy() {
    onDestroyed?.Invoke(rigidbody);
  }
  Rigidbody rigidbody;
}
