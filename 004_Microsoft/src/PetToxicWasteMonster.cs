/*
 * Plays a particle system whenever the pet's movement enters the flourishing state; leaving that
 * state never stops it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetToxicWasteMonster : MonoBehaviour
{
    [SerializeField] private ParticleSystem particleSystem;
    
    private void Start()
    {
        PetMovement petMovement = GetComponent<PetMovement>();
        if (petMovement)
        {
            petMovement.onAnimationState_SetFlourishing += SetFlourishing;
        }
    }

    private void SetFlourishing(bool bFlourishing)
    {
        if (bFlourishing && particleSystem)
        {
            particleSystem.Play();
        }
    }
}
