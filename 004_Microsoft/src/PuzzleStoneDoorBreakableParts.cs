/*
 * Applies one explosion's force to every child rigidbody of the broken door, at most once per
 * instance.
 */
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class PuzzleStoneDoorBreakableParts : HawkNetworkBehaviour, IExplode
{
    bool bExploded;

    public void Explode(ModWobblyLife.ExplodeData data)
    {
        if (bExploded)
        {
            return;
        }

        bExploded = true;

        Rigidbody[] rigidbodies = GetComponentsInChildren<Rigidbody>();

        foreach(Rigidbody rigidbody in rigidbodies)
        {
            data.ApplyForce(rigidbody);
        }
    }
}
