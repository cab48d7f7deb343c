/*
 * Passes the casting event from the rod's animation to the FishingRod on this object or a parent,
 * looking it up on first use and reusing it after.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FishingRodAnimation : MonoBehaviour
{
    FishingRod fishingRod;

    public void AnimationEvent_Casting() //EVENT FROM ANIMATION! DON'T CHANGE IT
    {
        if (!fishingRod)
        {
            fishingRod = GetComponentInParent<FishingRod>();
        }

        fishingRod.AnimationEvent_Casting();
    }
}
