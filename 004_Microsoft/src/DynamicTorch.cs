/*
 * A grabbable torch whose rigidbody is put to sleep each time it is enabled. After network setup,
 * instances placed in the scene are made kinematic so they stay in place. Any player's grab forces
 * its WorldDynamicObject replacement. It always reports itself as grabbable, and releasing it does
 * nothing.
 */
using HawkNetworking;
using UnityEngine;
using ModWobblyLife;

[RequireComponent(typeof(Rigidbody))]
[DisallowMultipleComponent]
public class DynamicTorch : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    Rigidbody rigidbody;

    void OnEnable()
    {
        rigidbody = GetComponent<Rigidbody>();
        rigidbody.Sleep();
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        //Turn off physics
        HawkNetworkBehaviour held = networkObject.GetNetworkBehaviour();
        // Only scene-placed instances are frozen; spawned instances keep normal physics.
        if (held && held.IsSceneObject())
        {
            GetComponent<Rigidbody>().isKinematic = true;
        }
    }

    public bool IsGrabbable()
    {
        return true;
    }

    //When a player grabs our dynamic prefab, force its replacement
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Without a WorldDynamicObject, grabbing has no effect.
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.ForceReplacement();
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
