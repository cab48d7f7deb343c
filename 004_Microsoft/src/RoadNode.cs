using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A plain road node: goes on to its next node, or when none is set, to the node after it in its
/// road.
/// </summary>
public class RoadNode : RoadNodeBase
{
    [SerializeField]
    private RoadNodeBase nextNode;

    public override RoadNodeBase GetNextNode()
    {
        if (nextNode)
        {
            return nextNode;
        }

        Road road = GetParentRoad();
        RoadNodeBase[] nodes = road ? road.GetRoadNodes() : null;
        if (nodes != null)
        {
            int index = System.Array.IndexOf(nodes, this);
            if (index >= 0 && index + 1 < nodes.Length)
            {
                return nodes[index + 1];
            }
        }
        return null;
    }

    public override void GetConnectedNodes(List<RoadNodeBase> connectedNodes)
    {
        RoadNodeBase next = GetNextNode();
        if (next)
        {
            connectedNodes.Add(next);
        }
    }

    public void SetNextNode(RoadNodeBase nextNode)
    {
        this.nextNode = nextNode;
    }
}
