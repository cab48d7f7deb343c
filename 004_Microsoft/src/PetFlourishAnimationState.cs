/*
 * Mirrors an animator state into PetMovement: entering the state turns its flourishing flag on and
 * leaving turns it off, which halts following and pauses the pet sound for the state's duration.
 * Objects where no PetMovement is found are ignored.
 */
using UnityEngine;

public class PetFlourishAnimationState : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        PetMovement petMovement = animator.gameObject.GetComponentElseParent<PetMovement>();
        if (petMovement)
        {
            petMovement.AnimationState_SetFlourishing(true);
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        PetMovement petMovement = animator.gameObject.GetComponentElseParent<PetMovement>();
        if (petMovement)
        {
            petMovement.AnimationState_SetFlourishing(false);
        }
    }
}
