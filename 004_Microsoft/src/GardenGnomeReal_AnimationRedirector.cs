using UnityEngine;

/// <summary>
/// Helper to redirect animation events to the root gnome
/// </summary>
[DisallowMultipleComponent]
public class GardenGnomeReal_AnimationRedirector : MonoBehaviour
{
    /// <summary>
    /// Don't remove, used for animation events
    /// </summary>
    public void AnimationEvent_End()
    {
        // The gnome is looked up on every event, and nothing happens when there is no
        // GardenGnomeReal above this object.
        var gardenGnome = GetComponentInParent<GardenGnomeReal>();
        if (gardenGnome)
        {
            gardenGnome.AnimationEvent_End();
        }
    }
    
    /// <summary>
    /// Don't remove, used for animation events
    /// </summary>
    public void AnimationEvent_Start()
    {
        
        var gardenGnome = GetComponentInParent<GardenGnomeReal>();
        if (gardenGnome)
        {
            gardenGnome.AnimationEvent_Start();
        }
        
        // PetSound is searched on this object itself, not on the parent, so the flourish plays
        // only when the two sit together.
        var petSound = GetComponent<PetSound>();
        if(petSound)
        {
            petSound.TriggerFlourish();
        }
    }
}
