/*
 * Makes a grabbable sword that is always grabbable and switches its rigidbody to physics when
 * first held.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
public class KnightSword : MonoBehaviour, IGrabInteract, ModWobblyLife.IModGrabbable
{
    public bool IsGrabbable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
        {
            // A kinematic sword starts simulating once grabbed; release leaves it non-kinematic.
            rigidbody.isKinematic = false;
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {

    }
}
