/*
 * Forwards the three jump animation events, which Unity sends to components on the Animator's
 * object, to the linked frog costume component.
 */
using UnityEngine;

public class ClothingJumpingFrogAnimationRedirect : MonoBehaviour
{
    [SerializeField]
    private ClothingJumpingFrog jumpingFrog;

    void AnimationEvent_StartJump()
    {
        if (jumpingFrog)
        {
            jumpingFrog.AnimationEvent_StartJump();
        }
    }

    void AnimationEvent_StopJump()
    {
        if (jumpingFrog)
        {
            jumpingFrog.AnimationEvent_StopJump();
        }
    }

    void AnimationEvent_Finished()
    {
        if (jumpingFrog)
        {
            jumpingFrog.AnimationEvent_Finished();
        }
    }
}
