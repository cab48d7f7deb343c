/*
 * Turns a grab on this box into holding a freshly spawned network TNT object. The hand's anchor
 * gives the spawn position and rotation. Once spawning completes, the callback makes the hand grab
 * the new object instead of the box. lastGrabTime, set in that callback, makes the box report
 * itself ungrabbable for half a second.
 */
using HawkNetworking;
using UnityEngine;
using ModWobblyLife;

public class TntBox : MonoBehaviour, IGrabInteract, IModGrabbable
{

    [SerializeField]
    private GameObject tntPrefab;

    private float lastGrabTime = 0.0f;

    public bool IsGrabbable()
    {
        // Example: a grab that completes at t = 10.0 makes this return false until t = 10.5.
        return (Time.time - lastGrabTime) >= 0.5f;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {

        Transform grabPointTransform = handJoint.GetAnchorTransform();
        if (grabPointTransform)
        {

            NetworkPrefab.SpawnNetworkPrefab
            (
                tntPrefab.gameObject,
                (networkBehaviour) =>
                {

                    if (networkBehaviour && handJoint)
                    {
                        
                        // Every box collider is set to ignore every spawned collider, so the TNT
                        // appearing inside the box does not collide with it.
                        Collider[] colliders = GetComponentsInChildren<Collider>();
                        Collider[] spawnedColliders = networkBehaviour.GetComponentsInChildren<Collider>();
                        foreach (Collider collider in colliders)
                        {
                            foreach (Collider spawnedCollider in spawnedColliders)
                                Physics.IgnoreCollision(collider, spawnedCollider, true);
                        }

                        Collider spawneCollider = networkBehaviour.GetComponentInChildren<Collider>();
                        Vector3 position = handJoint.GetAnchorTransform().position;
                        Vector3 grabPoint = spawneCollider.ClosestPoint(position);

                        handJoint.ForceGrab(networkBehaviour.gameObject, networkBehaviour.transform.InverseTransformPoint(grabPoint));
                        lastGrabTime = Time.time;

                    }
                },
                grabPointTransform.position,
                grabPointTransform.rotation
            );

        }

    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
