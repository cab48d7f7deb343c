/*
 * Forwards the seat animator's animation events to the nearest ConstructionRecycleMachine among
 * its parents. The machine is looked up on each event, and the event does nothing if none is
 * found.
 */
using UnityEngine;

public class ConstructionRecycleMachine_SeatAnimationEventRedirector : MonoBehaviour {
    public void AnimationEvent_FinishedSeatMovement() {
        ConstructionRecycleMachine machine = GetComponentInParent<ConstructionRecycleMachine>();
        if (machine) {
            machine.AnimationEvent_FinishedSeatMovement();
        }
    }

    public void AnimationEvent_ZoomOutCamera() {
        ConstructionRecycleMachine machine = GetComponentInParent<ConstructionRecycleMachine>();
        if (machine) {
            machine.AnimationEvent_ZoomOutCamera();
        }
    }

    public void AnimationEvent_ZoomInCamera() {
        ConstructionRecycleMachine machine = GetComponentInParent<ConstructionRecycleMachine>();
        if (machine) {
            machine.AnimationEvent_ZoomInCamera();
        }
    }
}
