/*
 * Links minecart animator states to the parent RockMachine. Leaving a ToProcessing state marks the
 * machine ready to process ore. Leaving a FromProcessing state ends the cart run, which clears the
 * ore and lets the server credit a reward. Entering either state has no effect. Nothing happens
 * when no RockMachine is found above the animator.
 */
using UnityEngine;

public class RockMachineAnimation : StateMachineBehaviour
{
    /// <summary>
    /// Chosen per animator state to select which callback runs when that state exits.
    /// </summary>
    [SerializeField] private RockMachineAnimation_State animation_State;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        
        RockMachine rockMachine = animator.gameObject.GetComponentInParent<RockMachine>();
        if (rockMachine)
        {
            switch (animation_State)
            {
                case RockMachineAnimation_State.ToProcessing:
                    break;
                case RockMachineAnimation_State.FromProcessing:
                    break;
            }
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        
        RockMachine rockMachine = animator.gameObject.GetComponentInParent<RockMachine>();
        if (rockMachine)
        {
            switch (animation_State)
            {
                case RockMachineAnimation_State.ToProcessing:
                    rockMachine.OnRockMinecartStarted();
                    break;
                case RockMachineAnimation_State.FromProcessing:
                    rockMachine.OnRockMinecartEnded();
                    break;
            }
        }
    }
}
