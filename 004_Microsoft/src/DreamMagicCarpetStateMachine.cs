/*
 * On entering its state machine, starts or stops the carpet's server physics interpolation
 * according to bStartPhysicsSync.
 */
using UnityEngine;

public class DreamMagicCarpetStateMachine : StateMachineBehaviour
{
    [SerializeField] private bool bStartPhysicsSync = false;

    public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
    {
        base.OnStateMachineEnter(animator, stateMachinePathHash);

        // The carpet must sit on the same object as the Animator; on clients its Server methods
        // return early.
        DreamMagicCarpet magicCarpet = animator.GetComponent<DreamMagicCarpet>();

        if (magicCarpet)
        {
            if (bStartPhysicsSync)
                magicCarpet.ServerStartPhysicsInterpolation();
            else
                magicCarpet.ServerStopPhysicsInterpolation();
        }
    }
}
