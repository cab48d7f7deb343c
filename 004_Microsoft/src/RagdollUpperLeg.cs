/*
 * Switches every RagdollAnimTarget on the leg and below it between a strong Drive2000 drive and a
 * floppy Drive120 drive. The required RagdollAnimTarget component makes sure the array from Awake
 * holds at least one entry.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RagdollPart))]
[RequireComponent(typeof(RagdollAnimTarget))]
public class RagdollUpperLeg : MonoBehaviour
{
    private RagdollAnimTarget[] animTargets;


    void Awake()
    {
        animTargets = GetComponentsInChildren<RagdollAnimTarget>();
    }

    public void GiveAnimStrength()
    {
        for (int i = 0; i < animTargets.Length; i++)
        {
            animTargets[i].StartTargeting(RagdollAnimTarget.DriveType.Drive2000,true);
        }
    }
    public void GiveAnimFloppy()
    {
        for (int i = 0; i < animTargets.Length; i++)
        {
            animTargets[i].StartTargeting(RagdollAnimTarget.DriveType.Drive120,true);
        }
    }
}
