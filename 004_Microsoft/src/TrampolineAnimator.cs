/*
 * Fires an Animator trigger each time the sibling Trampoline raises onBounce. It subscribes in
 * NetworkStart, and an empty trigger name or missing animator skips the trigger.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Trampoline))]
public class TrampolineAnimator : HawkNetworkSubBehaviour
{
	[SerializeField]
	private string triggerAnimationid;

	[SerializeField]
	private Animator animator;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		GetComponent<Trampoline>().onBounce += OnBounce;
	}

	private void OnBounce()
	{
		if (!string.IsNullOrEmpty(triggerAnimationid) && animator)
		{
			animator.SetTrigger(triggerAnimationid);
		}
	}
}
