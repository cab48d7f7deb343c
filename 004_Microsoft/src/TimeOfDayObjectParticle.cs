/*
 * Follows the base class's active toggle. It plays or stops each listed particle and enables or
 * disables each listed component to match, so effects and behaviours appear or vanish together.
 */
using UnityEngine;

public class TimeOfDayObjectParticle : TimeOfDayObject
{
    [SerializeField] private BaseParticle[] baseParticle;
    [SerializeField] private MonoBehaviour[] components;

    protected override void SetObjectActive(bool bActive)
    {
        if (bActive)
        {
            for (int i = 0; i < baseParticle.Length; i++)
                baseParticle[i].Play();
        }
        else
        {
            for (int i = 0; i < baseParticle.Length; i++)
                baseParticle[i].Stop();
        }

        // An unset component list is simply skipped.
        if (components != null)
        {
            for (int i = 0; i < components.Length; i++)
                components[i].enabled = bActive;
        }
    }
}
