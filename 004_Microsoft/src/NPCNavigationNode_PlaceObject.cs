/*
 * On arrival, starts a coroutine that takes the object the NPC holds, eases it onto
 * placementTransform over timeInSeconds, then sends the NPC on. While that coroutine is tracked,
 * IsAllowedNextNode reports false. With a linked pickup node, it first waits for that node to have
 * room, then hands the object back to it afterwards, optionally hiding and re-showing it after
 * delays.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

// A node that places an object in the NPC's hold at some location
public class NPCNavigationNode_PlaceObject : NPCNavigationNode
{
    [SerializeField]
    private Transform placementTransform;
    [SerializeField]
    private NPCNavigationNode_PickupObject nodePickup;
    [SerializeField]
    private float timeInSeconds = 3f;
    [SerializeField]
    private bool bResetPlacementPosition;

    private WaitForSeconds resetDelay = new WaitForSeconds(3f);
    private WaitForSeconds delay = new WaitForSeconds(0.5f);
    private Coroutine coroutine;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        placementTransform = null;
        nodePickup = null;
    }

    public override void OnReachedNode(PlayerNPCNavigation navigation)
    {
        base.OnReachedNode(navigation);

        // A repeat arrival restarts the placement from the start instead of running two coroutines
        // side by side.
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }

        coroutine = StartCoroutine(UpdateCoroutine(navigation));
    }

    /// <summary>
    /// This replaces the base check entirely, so functions added through AddNextNodeFunc are not
    /// consulted on this node.
    /// </summary>
    public override bool IsAllowedNextNode(PlayerNPCNavigation navigation)
    {
        // If we're not doing a coroutine, allow us to move to the next node
        return coroutine == null;
    }

    private IEnumerator UpdateCoroutine(PlayerNPCNavigation navigation)
    {
        if (placementTransform == false)
        {
            yield break;
        }

        // Waits frame by frame until the pickup node reports room, and skips the wait when no
        // pickup node is linked.
        while (nodePickup && nodePickup.HasEnoughRoom() == false)
        {
            yield return null;
        }

        float currentTime = Time.time;
        float lerpValue = 0.0f;

        PlayerNPCNavigation_ObjectHolder holder = navigation.gameObject.GetComponentInChildren<PlayerNPCNavigation_ObjectHolder>();
        if (!holder)
        {
            Debug.LogError("There is no " + typeof(PlayerNPCNavigation_ObjectHolder) + " anywhere on " + navigation.gameObject.name, navigation.gameObject);
            yield break;
        }

        NPCNavigationObject_PickupPlaced objectTransform = holder.GetPickupPlacedObject();
        // Releases the hold constraint before moving the object, so it no longer follows the NPC.
        holder.UnholdItem();

        // With nothing to place, the NPC moves on as after a placement, a frame later so that its
        // own arrival check has run.
        if (objectTransform == null)
        {
            yield return null;
            coroutine = null;
            if (navigation)
            {
                navigation.MoveToNextNode();
            }
            yield break;
        }

        Vector3 startPos = objectTransform.transform.position;
        Quaternion startRot = objectTransform.transform.rotation;

        objectTransform.OnPlaced();

        Rigidbody rb = objectTransform.gameObject.GetOrAddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.interpolation = RigidbodyInterpolation.Interpolate;

        // lerpValue is elapsed time over duration; with timeInSeconds 3, after 1.5 s it is 0.5,
        // halfway. The final step can pass 1, but Vector3.Lerp and Quaternion.Slerp clamp t, so
        // the object stops exactly on the target.
        while (lerpValue <= 1.0f)
        {
            yield return null;
            lerpValue = (Time.time - currentTime) / timeInSeconds;
            rb.MovePosition(Vector3.Lerp(startPos, placementTransform.position, lerpValue));
            rb.MoveRotation(Quaternion.Slerp(startRot, placementTransform.rotation, lerpValue));
        }

        yield return null;
        
        // Cleared before MoveToNextNode, so IsAllowedNextNode already returns true when the NPC
        // tries to proceed.
        coroutine = null;

        if (navigation)
        {
            navigation.SetAnimation(default(NPCAnimation), false);
            navigation.MoveToNextNode();
        }

        if (nodePickup)
        {
            if (bResetPlacementPosition)
            {
                // Reset path: after the wait, hide the object with an unbuffered replicated call,
                // re-register it with the pickup node, reactivate it locally, then show it on the
                // other clients too.
                yield return resetDelay;

                objectTransform.SetActive(false, true, false);

                yield return delay;

                nodePickup.AddObjectTransform(objectTransform, true);

                objectTransform.gameObject.SetActive(true);

                yield return delay;

                objectTransform.SetActive(true, true, false);
            }
            else
            {
                nodePickup.AddObjectTransform(objectTransform, false);
            }
        }

        yield break;
    }
}
