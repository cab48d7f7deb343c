/*
 * Adds water-spray particles to plane effects: they play while a sea plane is on water at speed 4
 * or more, and stop otherwise.
 */
using UnityEngine;

public class PlayerSeaPlaneEffects : PlayerPlaneEffects
{
    [SerializeField]
    private ParticleSystem[] waterParticles = null;

    private bool bWaterParticlesEmitting = false;

    public override void OnCurrentSpeedUpdated(float currentSpeed)
    {
        base.OnCurrentSpeedUpdated(currentSpeed);

        // For any other movement type the cast yields null and the particles are left as they are.
        PlayerSeaPlaneMovement seaPlaneMovement = playerPlaneMovement as PlayerSeaPlaneMovement;

        if (seaPlaneMovement)
        {
            SetWaterParticleEmitting(seaPlaneMovement.IsOnWater() && currentSpeed >= 4f);
        }
    }

    private void SetWaterParticleEmitting(bool bEmitting)
    {
        if (waterParticles == null)
        {
            return;
        }

        // Play and Stop run only when the state changes, not on every speed update.
        if (bWaterParticlesEmitting == bEmitting)
        {
            return;
        }

        bWaterParticlesEmitting = bEmitting;

        if (bEmitting)
        {
            foreach (ParticleSystem ps in waterParticles)
            {
                // Null entries in the array are skipped.
                if (ps)
                {
                    ps.Play();
                }
            }
        }
        else
        {
            foreach (ParticleSystem ps in waterParticles)
            {
                if (ps)
                {
                    ps.Stop();
                }
            }
        }
    }
}
