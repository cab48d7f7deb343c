/*
 * Turns this object about a local axis and plays a mechanism sound while the assigned elevator is
 * moving. The component's enabled flag doubles as the moving state, so Update rotates only while
 * the lift moves.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class ElevatorCoil : MonoBehaviour
{
    [SerializeField]
    private Elevator elevator;

    [SerializeField] private float rotatingSpeed = 100.0f;
    [SerializeField] private Vector3 rotatingAxis = Vector3.right;
    [SerializeField, EventRef] private string sound = "event:/Objects/Temple/Objects_RopeLift_Mechanism";

    [SerializeField] private bool bTriggerCue;

    FMOD.Studio.EventInstance soundInstance;

    private void Start()
    {
        if (elevator)
        {
            elevator.onMovingChanged += OnElevatorMovingChanged;
            // Syncs with the elevator at startup, since the event reports only later changes.
            OnElevatorMovingChanged(elevator.IsMoving());
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    private void OnElevatorMovingChanged(bool bMoving)
    {
        // A repeat of the current state is ignored, because enabled already mirrors it.
        if (enabled == bMoving)
        {
            return;
        }

        enabled = bMoving;

        if (enabled)
        {
            if (!string.IsNullOrEmpty(sound))
            {
                soundInstance = RuntimeManager.CreateInstance(sound);
                if (soundInstance.isValid())
                {
                    soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    soundInstance.start();
                }
            }
        }
        else
        {
            if (soundInstance.isValid())
            {
                // With bTriggerCue the event is left to play its cue instead of fading out. In
                // both cases the handle is released and cleared, so the next move creates a fresh
                // instance.
                if (bTriggerCue)
                {
                    soundInstance.triggerCue();
                }
                else
                {
                    soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }

                soundInstance.release();
                soundInstance.clearHandle();
            }
        }
    }

    private void Update()
    {
        this.transform.Rotate((rotatingAxis * rotatingSpeed) * Time.deltaTime, Space.Self);
    }
}
