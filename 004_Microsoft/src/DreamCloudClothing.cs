/*
 * On the server, lifts a clothing item upward one fixed step at a time, pausing whenever something
 * solid sits within one unit above it.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class DreamCloudClothing : HawkNetworkSubBehaviour
{
    [SerializeField] private Rigidbody rigidbody;
    [SerializeField] private float upSpeed = 2.0f;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
            StartCoroutine(ServerFixedUpdate());
    }

    private IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        // Every layer except Ragdoll.
        int ignoreCollisionMask = ~LayerMask.GetMask("Ragdoll");
        while (true)
        {
            yield return waitForFixedUpdate;

            Vector3 pos = rigidbody.position;
            // A non-trigger hit within 1 unit above skips this step's rise. The check repeats each
            // step, so the item resumes rising once the space clears.
            if (Physics.Raycast(pos, Vector3.up, 1.0f, ignoreCollisionMask, QueryTriggerInteraction.Ignore))
                continue;

            // With upSpeed 2 and a 0.02 second fixed step, the item climbs 0.04 units per step.
            pos.y += upSpeed * Time.fixedDeltaTime;
            rigidbody.MovePosition(pos);
        }
    }
}
