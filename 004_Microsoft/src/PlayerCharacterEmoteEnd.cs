/*
 * When the animator leaves a state using this behaviour, it finds the PlayerCharacterAnimator
 * beneath it and reports the emote finished.
 */
using UnityEngine;

public class PlayerCharacterEmoteEnd : StateMachineBehaviour
{
    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        PlayerCharacterAnimator playerCharacterAnimator = animator.gameObject.GetComponentInChildren<PlayerCharacterAnimator>();
        if (playerCharacterAnimator)
        {
            playerCharacterAnimator.Emote_Finished();
        }
    }
}
