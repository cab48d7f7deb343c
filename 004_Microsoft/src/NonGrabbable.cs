/*
 * Component that reports its object as not grabbable and accepts arm grab and release
 * notifications without acting on them.
 */
using ModWobblyLife;
using UnityEngine;

public class NonGrabbable : MonoBehaviour, IGrabInteract, IModGrabbable
{
    public bool IsGrabbable()
    {
        return false;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
