/*
 * A plain path node with one serialized next link and one previous link, which it returns
 * unchanged. A link is swapped only while it still points at the given target, so callers can
 * splice nodes into or out of a path. In the editor it draws a green line to the next node on top
 * of the base sphere gizmo.
 */
using UnityEngine;

// A standard navigation node. This requires both the previous and next node. 
// Good with simple paths
public class NPCNavigationNode : NPCNavigationNodeBase
{
    [SerializeField]
    private NPCNavigationNodeBase nextNode;
    [SerializeField]
    private NPCNavigationNodeBase previousNode;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        nextNode = null;
        previousNode = null;
    }

    public override NPCNavigationNodeBase GetNextNode()
    {
        return nextNode;
    }

    public override NPCNavigationNodeBase GetPreviousNode()
    {
        return previousNode;
    }

    public override void ReplaceNextNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        // The match is by reference, and a non-matching target leaves the link as it was.
        if (nextNode == target)
        {
            nextNode = replace;
        }
    }

    public override void ReplacePreviousNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        if (previousNode == target)
        {
            previousNode = replace;
        }
    }

    public void SetNextNode(NPCNavigationNodeBase nextNode)
    {
        this.nextNode = nextNode;
    }

    public void SetPreviousNode(NPCNavigationNodeBase previousNode)
    {
        this.previousNode = previousNode;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.green;
        if (nextNode)
        {
            Gizmos.DrawLine(transform.position, nextNode.transform.position);
        }
    }
}
