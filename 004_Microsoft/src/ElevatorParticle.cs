/*
 * Plays the given particle instances while the assigned elevator moves, using enabled as the
 * moving flag. They stop when the lift halts or this object is destroyed.
 */
using UnityEngine;

public class ElevatorParticle : MonoBehaviour
{
    [SerializeField]
    private Elevator elevator;

    [SerializeField]
    private BaseParticleInstance[] particleInstances;

    private void Start()
    {
        if (elevator)
        {
            elevator.onMovingChanged += OnElevatorMovingChanged;
            // Applies the elevator's state at startup, since the event reports only later changes.
            OnElevatorMovingChanged(elevator.IsMoving());
        }
    }

    private void OnDestroy()
    {
        if (particleInstances != null)
        {
            for (int i = 0; i < particleInstances.Length; i++)
            {
                particleInstances[i].SetPlaying(false);
                particleInstances[i].Push();
            }
        }
    }

    private void OnElevatorMovingChanged(bool bMoving)
    {
        if (enabled == bMoving)
        {
            return;
        }

        enabled = bMoving;

        if (particleInstances != null)
        {
            for (int i = 0; i < particleInstances.Length; i++)
            {
                particleInstances[i].SetPlaying(bMoving);
                // Each instance is pushed only on stopping, here and in OnDestroy.
                if(!bMoving)
                {
                    particleInstances[i].Push();
                }
            }
        }
    }
}
