/*
 * GetNextNode filters potentialNodes by CanMoveToNode on every call and picks uniformly among the
 * open ones, returning null when all are closed or none are set. GetConnectedNodes ignores the
 * open state, so path finding still routes through closed roads.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A road node where traffic picks one of several roads at random, among those open to it.
/// </summary>
public class RoadNodeRoadDecider : RoadNodeBase
{
    [SerializeField]
    private RoadNodeBase[] potentialNodes;

    /// <summary>
    /// Reused buffer of open candidates, cleared on each GetNextNode call.
    /// </summary>
    private readonly List<RoadNodeBase> openNodes = new List<RoadNodeBase>();

    public override RoadNodeBase GetNextNode()
    {
        openNodes.Clear();
        if (potentialNodes != null)
        {
            for (int i = 0; i < potentialNodes.Length; i++)
            {
                if (potentialNodes[i] && potentialNodes[i].CanMoveToNode())
                {
                    openNodes.Add(potentialNodes[i]);
                }
            }
        }
        // With three open nodes, Random.Range(0, 3) gives 0, 1 or 2, because the int overload
        // excludes the upper bound.
        return openNodes.Count > 0 ? openNodes[Random.Range(0, openNodes.Count)] : null;
    }

    public override void GetConnectedNodes(List<RoadNodeBase> connectedNodes)
    {
        if (potentialNodes != null)
        {
            for (int i = 0; i < potentialNodes.Length; i++)
            {
                if (potentialNodes[i])
                {
                    connectedNodes.Add(potentialNodes[i]);
                }
            }
        }
    }
}
