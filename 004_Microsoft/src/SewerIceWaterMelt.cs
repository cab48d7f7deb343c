/*
 * Plays the melt clip by name, doing nothing if the animation or clip is unset.
 */
using UnityEngine;

public class SewerIceWaterMelt : MonoBehaviour
{
	[SerializeField] private Animation animation;
	[SerializeField] private AnimationClip meltClip;

	public void Melt()
	{
		if(animation && meltClip)
			animation.Play(meltClip.name);
	}
}
