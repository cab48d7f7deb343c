/*
 * Forwards the parachute's animation events to the referenced ClothingParachute, and skips each
 * call when no reference is assigned.
 */
using UnityEngine;

public class ClothingParachuteAnimationRedirect : MonoBehaviour
{
	[SerializeField]
	private ClothingParachute clothingParachute;

	private void AnimationEvent_ChuteOut()
	{
		if (clothingParachute)
		{
			clothingParachute.AnimationEvent_ChuteOut();
		}
	}

	private void AnimationEvent_StartParachuteLoopSound()
	{
		if (clothingParachute)
		{
			clothingParachute.AnimationEvent_StartParachuteLoopSound();
		}
	}

	private void AnimationEvent_StopParachuteLoopSound()
	{
		if (clothingParachute)
		{
			clothingParachute.AnimationEvent_StopParachuteLoopSound();
		}
	}
}
