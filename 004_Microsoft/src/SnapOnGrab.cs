/*
 * Snaps a grabbed object into the grabbing hand at snapTransform. On the first grab, the Snap
 * coroutine releases the hand, waits one physics tick, aligns and places the object, and then
 * grabs it again. A first grab that arrives while Snap is running instead sets bHolding and makes
 * the hand ignore the object's colliders. OnLastRelease undoes that ignore.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(GrabStat))]
public class SnapOnGrab : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Transform snapTransform;
    private float timeSinceSnap = 0.0f;

    private Coroutine snapCoroutine;
    private bool bHolding = false;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // GrabStat is guaranteed by RequireComponent, so the lookup is not null-checked.
        GrabStat grabStat = GetComponent<GrabStat>();
        grabStat.onFirstGrab += OnFirstGrab;
        grabStat.onLastRelease += OnLastRelease;
    }

    private IEnumerator Snap(RagdollHandJoint handJoint)
    {
        // Pre
        handJoint.ForceUngrab();

        // Falls back to the object's own origin as the grab point.
        if (!snapTransform)
        {
            snapTransform = transform;
        }

        // Waits one physics tick after ForceUngrab before moving the body.
        yield return new WaitForFixedUpdate();

        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (snapTransform && handJoint && rigidbody)
        {
            Vector3 handPosition = handJoint.GetAnchorTransform().position;
            // Reset the rigidy body to be based on the rigidbodies position

            // Force the rotation and position
            rigidbody.transform.forward = handJoint.GetAnchorTransform().forward + (Vector3.up * 0.2f);
            rigidbody.rotation = rigidbody.transform.rotation;

            // The offset is taken after rotating, so the snap point lands on the hand. For
            // example, if the snap point sits 0.2 m above the origin and the hand is at (0, 1, 0),
            // the object goes to (0, 0.8, 0).
            Vector3 diff = snapTransform.position - transform.position;
            rigidbody.transform.position = rigidbody.position = handPosition - diff;

            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;

            // Force grab
            handJoint.ForceGrab(snapTransform.gameObject, snapTransform.transform.localPosition);
        }

        // Cleared on every path, so a later first grab can snap again.
        snapCoroutine = null;
    }

    private void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (Time.time - timeSinceSnap < 0.1f)
        {
            return;
        }

        // Start the coroutine
        if (snapCoroutine == null)
        {
            snapCoroutine = StartCoroutine(Snap(handJoint));
            return;
        }
        else
        {
            bHolding = true;
        }

        Collider[] cachedColliders = GetComponentsInChildren<Collider>();
        handJoint.SetIgnoreUpperArmColliders(true, cachedColliders);
    }

    private void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Releases that never passed through the holding branch have no collider ignore to undo.
        if (snapCoroutine is null && !bHolding)
        {
            return;
        }

        Collider[] cachedColliders = GetComponentsInChildren<Collider>();
        handJoint.SetIgnoreUpperArmColliders(false, cachedColliders);

        bHolding = false;
    }
}
