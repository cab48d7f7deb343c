/*
 * Plays the particle effect after setting the color-change particle's start color to the
 * PropColour primary color, when both exist.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetGolfBall : MonoBehaviour
{
    [SerializeField] private BaseParticle baseParticle;
    [SerializeField] private ParticleSystem changeColorParticle;

    public void PlayParticle()
    {
        PropColour propColour = GetComponent<PropColour>();
        if (propColour && changeColorParticle)
        {
            // Unity's main module writes assignments through to its particle system.
            var main = changeColorParticle.main;
            main.startColor = propColour.GetPrimaryColor();
        }
        
        if (baseParticle)
        {
            baseParticle.Play();
        }
    }
}
