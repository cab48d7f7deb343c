/*
 * Moves this object to the world origin with no rotation, then enables its world collider.
 */
using UnityEngine;

public class WizardTentAccordianBroadcaster : MonoBehaviour
{
	[SerializeField]
	private GameObject worldCollider;

	private void Start()
	{
		transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
		worldCollider.SetActive(true);
	}
}
