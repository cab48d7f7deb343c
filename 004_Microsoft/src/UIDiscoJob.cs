/*
 * Passes a success value to a slider and feedback to Animator parameters, a wrong-move trigger and
 * a doing-well bool; each call does nothing when its reference is unassigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDiscoJob : UIPlayerBasedCanvas
{
	[SerializeField]
	private Slider slider;

	[SerializeField]
	private Animator animator;

	public void SetDiscoSuccessValue(float value)
	{
		if (slider)
		{
			slider.value = value;
		}
	}

	public void TriggerWrongMove()
	{
		if (animator)
		{
			animator.SetTrigger("tWrongMove");
		}
	}

	public void SetDoingWell(bool bDoingWell)
	{
		if (animator)
		{
			animator.SetBool("bDoingWell", bDoingWell);
		}
	}
}
