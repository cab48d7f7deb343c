/*
 * Sets how strongly every RagdollAnimTarget under the arm, including one on the arm itself,
 * follows its animation. Start applies the Drive120 floppy drive, GiveAnimStrength switches to
 * Drive500, and SetTargetAnim turns targeting on or off for all of them. The first
 * RagdollHandJoint found below the arm is cached for callers.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollUpperArm : MonoBehaviour
{
    private RagdollAnimTarget[] armAnimTargets;
    private RagdollHandJoint handJoint;

    private void Awake()
    {
        // Collected once in Awake. Anim targets added under the arm later are not affected by
        // these methods.
        armAnimTargets = GetComponentsInChildren<RagdollAnimTarget>();
        handJoint = GetComponentInChildren<RagdollHandJoint>();
    }

    private void Start()
    {
        GiveAnimFloppy();
    }

    public void GiveAnimStrength()
    {
        for (int i = 0; i < armAnimTargets.Length; i++)
        {
            armAnimTargets[i].StartTargeting(RagdollAnimTarget.DriveType.Drive500, true);
        }
    }

    public void GiveAnimFloppy()
    {
        for (int i = 0; i < armAnimTargets.Length; i++)
        {
            armAnimTargets[i].StartTargeting(RagdollAnimTarget.DriveType.Drive120, true);
        }
    }

    public void SetTargetAnim(bool bTarget)
    {
        for (int i = 0; i < armAnimTargets.Length; i++)
        {
            if (bTarget)
            {
                armAnimTargets[i].StartTargeting(null);
            }
            else
            {
                armAnimTargets[i].StopTargeting();
            }
        }
    }

    public RagdollHandJoint GetRagdollHandJoint()
    {
        return handJoint;
    }
}
