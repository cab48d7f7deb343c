using System;
using UnityEngine;

// Data describing how an NPC will behave once it reaches its destination
[Serializable]
public class NPCNavigationWaitData
{
    /// <summary>
    /// Taken as seconds to wait on arrival.
    /// </summary>
    public float arriveWaitTime;
    public NPCAnimation npcAnimation;
}

/// <summary>
/// Component used in traversing node system. Handles what an NPC does when it reaches their destination node
/// </summary>
[DisallowMultipleComponent]
public class NPCNavigationWait : MonoBehaviour
{
    [SerializeField]
    private NPCNavigationWaitData[] potentialWait;
    // Indicates whether the NPC should immediately look towards the rotation of the target (eg rotating towards a chair). Else, it will always look down the forward vector of the node
    [SerializeField]
    private bool bIsTargetRotation;
    [SerializeField]
    private PredicateComponent predicateComponent;

    public NPCNavigationWaitData GetRndWaitData()
    {
        // A null result means the NPC has no arrival behaviour at this node.
        if (potentialWait == null || potentialWait.Length == 0)
        {
            return null;
        }

        return potentialWait[UnityEngine.Random.Range(0, potentialWait.Length)];
    }

    public bool CanProceed()
    {
        // With no predicate assigned, the NPC always proceeds.
        return predicateComponent == false || predicateComponent.IsTrue();
    }

    public bool IsTargetRotation()
    {
        return bIsTargetRotation;
    }
}
