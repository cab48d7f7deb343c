/*
 * Adds to the state-driven showing and hiding by setting one Animator bool, named by
 * selectAnimationParmName, to true while the button is selected or highlighted.
 */
using UnityEngine;

public class UIButtonInteractionAnimation : UIButtonInteraction
{
	[SerializeField] private Animator animator;
	[SerializeField] private string selectAnimationParmName = "bSelect";
	
	protected override void OnStateCallbackChanged(UISelectionState state, bool bInstant)
	{
		base.OnStateCallbackChanged(state, bInstant);
		if (animator)
		{
			animator.SetBool(selectAnimationParmName, state == UISelectionState.Selected || state == UISelectionState.Highlighted);
		}
		
	}
}
