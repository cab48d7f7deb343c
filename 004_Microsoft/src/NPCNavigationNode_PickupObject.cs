/*
 * A navigation node where an NPC picks up placed objects. The NPC waits at the node until an
 * object is available; the object then moves kinematically onto parentTransform over
 * timeInSeconds, goes to the NPC's object holder, and the NPC is sent on. NetworkStart records
 * each initially assigned object's pose as a placement slot and detaches the object from its
 * parent. AddObjectTransform returns objects to the available list and can cycle them through
 * those slots. IsAllowedNextNode blocks leaving while the pickup coroutine runs, and on destroy
 * the server destroys the network objects of the initial set.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NPCNavigationNode_PickupObject : NPCNavigationNode, IHawkNetworkSubBehaviour
{
    [SerializeField] private List<NPCNavigationObject_PickupPlaced> objectsPickupPlaced = new List<NPCNavigationObject_PickupPlaced>();
    [SerializeField] private Transform parentTransform;

    [SerializeField] private float timeInSeconds = 3;

    /// <summary>
    /// Recorded starting poses, used in turn as placement slots; their count is the node's capacity
    /// for HasEnoughRoom.
    /// </summary>
    private Queue<NPCNavigationNode_PickupObjectReset> resetPositionsQueue = new Queue<NPCNavigationNode_PickupObjectReset>();
    /// <summary>
    /// Copy of the initial objects, kept so they can be destroyed even after pickups remove them
    /// from objectsPickupPlaced.
    /// </summary>
    private List<NPCNavigationObject_PickupPlaced> spawnedPickupPlaced;

    private Coroutine coroutine;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        if(objectsPickupPlaced.Count > 0)
            spawnedPickupPlaced = new List<NPCNavigationObject_PickupPlaced>(objectsPickupPlaced);

        for (int i = 0; i < objectsPickupPlaced.Count; i++)
        {
            NPCNavigationNode_PickupObjectReset resetData = new NPCNavigationNode_PickupObjectReset();
            resetData.position = objectsPickupPlaced[i].transform.position;
            resetData.rotation = objectsPickupPlaced[i].transform.rotation;

            spawnedPickupPlaced[i].transform.parent = null;
            resetPositionsQueue.Enqueue(resetData);
        }
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    protected override void OnDestroy()
    {
        if (spawnedPickupPlaced != null)
        {
            for (int i = 0; i < spawnedPickupPlaced.Count; i++)
            {
                // Only the server destroys these network objects, and only for ones that still
                // exist.
                if (spawnedPickupPlaced[i] && spawnedPickupPlaced[i].networkObject != null && spawnedPickupPlaced[i].networkObject.IsServer())
                {
                    spawnedPickupPlaced[i].networkObject.Destroy();
                }
            }
        }

        base.OnDestroy();
        objectsPickupPlaced = null;
        parentTransform = null;
        spawnedPickupPlaced = null;  
    }

    public override void OnReachedNode(PlayerNPCNavigation navigation)
    {
        base.OnReachedNode(navigation);

        // Reaching the node again restarts the pickup from the beginning.
        if (coroutine != null)
            StopCoroutine(coroutine);

        coroutine = StartCoroutine(UpdateCoroutine(navigation));
    }

    public override bool IsAllowedNextNode(PlayerNPCNavigation navigation)
    {
        return coroutine == null;
    }

    private IEnumerator UpdateCoroutine(PlayerNPCNavigation navigation)
    {
        // Without a target transform nothing is picked up.
        if (!parentTransform)
            yield break;

        // Records whether the NPC had to wait for an object; this is passed to SetAnimation.
        bool bBeenWaiting = objectsPickupPlaced.Count == 0;

        while (objectsPickupPlaced.Count == 0) //Wait for more to be added to the list
            yield return null;

        NPCAnimation animation = navigation.GetAnimation();
        animation.bDrive = true;
        navigation.SetAnimation(animation, bBeenWaiting);

       
        float startTime = Time.time;
        float alpha = 0;

        NPCNavigationObject_PickupPlaced objectTransform = objectsPickupPlaced[0]; //Get the first one to add to the character
        objectsPickupPlaced.RemoveAt(0);

        Vector3 startPos = objectTransform.transform.position;
        Quaternion startRot = objectTransform.transform.rotation;

        objectTransform.OnPickedup();

        Rigidbody rigidbody = objectTransform.gameObject.GetOrAddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;

        // alpha runs from 0 to just past 1, and Lerp and Slerp clamp it, so the last step lands on
        // parentTransform. With 3 seconds, a frame 1.5 s in gives alpha 0.5, halfway.
        while (alpha <= 1)
        {
            yield return null;

            alpha = (Time.time - startTime) / timeInSeconds;

            rigidbody.MovePosition(Vector3.Lerp(startPos, parentTransform.position, alpha));
            rigidbody.MoveRotation(Quaternion.Slerp(startRot, parentTransform.rotation, alpha));
        }

        yield return null;

        objectTransform.transform.localPosition = Vector3.zero;
        objectTransform.transform.localRotation = Quaternion.identity;

        // Cleared before MoveToNextNode, so IsAllowedNextNode already reports true during that
        // call.
        coroutine = null;

        if (navigation)
        {
            PlayerNPCNavigation_ObjectHolder objectHolder = navigation.GetComponentInChildren<PlayerNPCNavigation_ObjectHolder>();
            if (objectHolder)
            {
                objectHolder.HoldItem(objectTransform);
            }

            navigation.MoveToNextNode();
        }
    }

    public void AddObjectTransform(NPCNavigationObject_PickupPlaced objectTransform, bool bResetPlacementPosition = false)
    {
        objectsPickupPlaced.Add(objectTransform);
        if (bResetPlacementPosition)
        {
            // Takes the oldest slot and puts it back at the end, so repeated resets cycle the
            // slots: with slots A, B, C the first reset uses A and leaves B, C, A.
            NPCNavigationNode_PickupObjectReset resetData = resetPositionsQueue.Dequeue();
            objectTransform.transform.SetPositionAndRotation(resetData.position, resetData.rotation);
            resetPositionsQueue.Enqueue(resetData);
        }
    }

    public bool HasEnoughRoom()
    {
        // There is room while fewer objects wait than there are slots, or when none wait; with 3
        // slots, 2 waiting gives true and 3 gives false.
        return objectsPickupPlaced.Count < resetPositionsQueue.Count || objectsPickupPlaced.Count == 0;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
