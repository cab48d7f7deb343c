/*
 * Receives Animator events on the character's model and forwards them. Step events make the
 * matching RagdollFoot play its step, and Emote_Finished ends the emote through the anim
 * controller. References come from the parent PlayerCharacter in Start, and any that stay null
 * make their event do nothing.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PlayerCharacterAnimator : MonoBehaviour
{
    private PlayerCharacterAnimController animController;
    private PlayerCharacter playerCharacter;
    private PlayerBody playerBody;
    private RagdollFoot leftFoot;
    private RagdollFoot rightFoot;

    private void Start()
    {
        playerCharacter = GetComponentInParent<PlayerCharacter>();

        if (playerCharacter)
        {
            playerBody = playerCharacter.GetPlayerBody();
            animController = playerCharacter.GetPlayerCharacterAnimController();
        }

        if (playerBody)
        {
            leftFoot = playerBody.GetLeftFoot();
            rightFoot = playerBody.GetRightFoot();
        }
    }

    public void LeftRightFootStepAnimationEvent()
    {
        // A single event steps both feet.
        LeftFootStepAnimationEvent();
        RightFootStepAnimationEvent();
    }

    public void LeftFootStepAnimationEvent()
    {
        leftFoot?.FootStep();
    }

    public void RightFootStepAnimationEvent()
    {
        rightFoot?.FootStep();
    }
    public void Emote_Finished()
    {
        animController?.AnimationEvent_EmoteFinished();
    }
}
