/*
 * Applies completion variables when a particle whose GUID is in the configured list collides with
 * this object. Unity's particle collision message is filtered first by GUID, then by every
 * requirement, then by at least one player controller in the radius. With no radius assigned,
 * nothing is applied.
 */
using System;
using UnityEngine;

public class MissionCommonComponentParticleCollision : MonoBehaviour
{
    [SerializeField]
    private string[] requiredParticleGUIDs;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionCommonVarSetter[] completedVarSet;

    private void OnParticleCollision(GameObject other)
    {
        BaseParticle contactParticle = other.GetComponentInParent<BaseParticle>();
        if (!contactParticle)
            return;

        GUIDComponent componentGuid = contactParticle.GetComponent<GUIDComponent>();
        if (!componentGuid)
            return;

        // The configured strings are parsed on every collision.
        Guid otherGuid = componentGuid.GetGUID();
        if (!ContainsGuid(otherGuid))
            return;

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                    return;
            }
        }

        if (cutsceneRadius)
        {
            // Only the number of controllers matters here; the controllers themselves are not
            // used.
            if (cutsceneRadius.GetPlayerControllers(true).Count > 0)
            {
                for (int i = 0; i < completedVarSet.Length; i++)
                {
                    completedVarSet[i].Apply(true);
                }
            }
        }
    }

    /// <summary>
    /// Returns true at the first entry equal to the particle's GUID; a list with one malformed
    /// string and one matching string still returns true.
    /// </summary>
    private bool ContainsGuid(Guid guid)
    {
        foreach (var other in requiredParticleGUIDs)
        {
            Guid parsedGuid;

            // there shouldnt be any bad data, but just incase
            if (!Guid.TryParse(other, out parsedGuid))
                continue;

            if (parsedGuid == guid)
                return true;
        }

        return false;
    }
}
