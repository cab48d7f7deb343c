/*
 * While a rigidbody stays inside this trigger, it is pushed each physics step along this object's
 * forward axis, and any RagdollController on it or its parents is optionally ragdolled.
 */
using UnityEngine;

public class TriggerForcePush : MonoBehaviour
{
	[SerializeField] private float force = 10;
	[SerializeField] private bool bRagdollPlayer = true;
	[SerializeField] private ForceMode forceMode;

	private void OnTriggerStay(Collider other)
	{
		if (other.attachedRigidbody)
		{
			other.attachedRigidbody.AddForce(transform.forward * force, forceMode);

			if (bRagdollPlayer)
			{
				RagdollController ragdollController = other.GetComponentInParent<RagdollController>();
				if (ragdollController)
				{
					ragdollController.Ragdoll();
				}
			}
		}
	}
}
