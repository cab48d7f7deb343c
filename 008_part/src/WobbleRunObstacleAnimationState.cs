/*
 * Animator state hook that lets animation states report to WobbleRunObstacleAnimation on the same
 * GameObject as the Animator. Each instance is set to either Enter or Exit: an Enter instance
 * calls ObstacleStartedAnimation when its state begins, and an Exit instance calls
 * ObstacleStoppedAnimation when its state ends. The other callback does nothing.
 */
using UnityEngine;

public class WobbleRunObstacleAnimationState : StateMachineBehaviour
{
    public enum WobblyRunObstacleAnimationStateEnterExit
    {
        Enter,
        Exit
    }

    [SerializeField] private WobblyRunObstacleAnimationStateEnterExit stateEnterExit;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (stateEnterExit == WobblyRunObstacleAnimationStateEnterExit.Enter)
        { 
            // Only the Animator's own GameObject is searched, not its parents or children.
            WobbleRunObstacleAnimation obstacle = animator.GetComponent<WobbleRunObstacleAnimation>();
            if (obstacle)
            {
                obstacle.ObstacleStartedAnimation();
            }
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (stateEnterExit == WobblyRunObstacleAnimationStateEnterExit.Exit)
        {
            WobbleRunObstacleAnimation obstacle = animator.GetComponent<WobbleRunObstacleAnimation>();
            if (obstacle)
            {
                obstacle.ObstacleStoppedAnimation();
            }
        }
    }
}
