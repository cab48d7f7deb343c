/*
 * Plays the configured legacy Animation clip, by name, each time the sibling Trampoline raises
 * onBounce; nothing happens if either reference is missing.
 */
using HawkNetworking;
using UnityEngine;

public class TrampolineAnimation : HawkNetworkSubBehaviour
{
	[SerializeField]
	private Animation animation;

	[SerializeField]
	private AnimationClip animationClip;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		GetComponent<Trampoline>().onBounce += OnBounce;
	}

	private void OnBounce()
	{
		if (animation && animationClip)
		{
			animation.Play(animationClip.name);
		}
	}
}
