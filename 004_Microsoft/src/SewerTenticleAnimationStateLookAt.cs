/*
 * Links animator states to the tentacle's looking coroutine. With bEnter set, entering the state
 * starts looking. Without it, leaving the state stops looking. The SewerTenticle must sit on the
 * same object as the Animator.
 */
using UnityEngine;

public class SewerTenticleAnimationStateLookAt : StateMachineBehaviour
{
    [SerializeField] private bool bEnter;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (bEnter)
        {
            SewerTenticle tenticle = animator.GetComponent<SewerTenticle>();
            if (tenticle)
                tenticle.AnimationEvent_StartLooking();
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (!bEnter)
        {
            SewerTenticle tenticle = animator.GetComponent<SewerTenticle>();
            if (tenticle)
                tenticle.AnimationEvent_StopLooking();
        }
    }
}
