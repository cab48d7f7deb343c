/*
 * A branching node whose next node is drawn at random from a serialized list each time it is
 * asked; the previous link is one fixed reference. Candidates can be appended at runtime without
 * duplicates and swapped by reference. The editor gizmo draws a blue sphere plus a line to each
 * non-null candidate.
 */
using System;
using UnityEngine;

// The decider node picks a node from a list of potential nodes. Useful for variation in paths
public class NPCNavigationNodeDecider : NPCNavigationNodeBase
{
    [SerializeField]
    private NPCNavigationNodeBase[] potentialNodes;
    [SerializeField]
    private NPCNavigationNodeBase previousNode;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        potentialNodes = null;
        previousNode = null;
    }

    /// <summary>
    /// Every call rolls again, so two calls in a row can return different nodes, and the result is
    /// null when the list is null or empty.
    /// </summary>
    public override NPCNavigationNodeBase GetNextNode()
    {
        NPCNavigationNodeBase result = null;

        if (potentialNodes != null && potentialNodes.Length > 0)
        {
            // Integer Random.Range excludes its upper bound, so with 3 candidates idx is 0, 1 or
            // 2.
            int idx = UnityEngine.Random.Range(0, potentialNodes.Length);
            result = potentialNodes[idx];
        }

        return result;
    }

    public override NPCNavigationNodeBase GetPreviousNode()
    {
        return previousNode;
    }

    public void AddPotentialNode(NPCNavigationNodeBase node)
    {
        // Prevent added the same node
        if (potentialNodes != null && Array.FindIndex(potentialNodes, (x) => x == node) != -1)
        {
            return;
        }

        if (potentialNodes == null)
        {
            potentialNodes = new NPCNavigationNodeBase[1];
        }
        else
        {
            // Array.Resize allocates an array one slot longer and copies the old entries, and the
            // new node then fills the last slot.
            Array.Resize(ref potentialNodes, potentialNodes.Length + 1);
        }

        potentialNodes[potentialNodes.Length - 1] = node;
    }

    public override void ReplaceNextNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        if (potentialNodes == null)
        {
            return;
        }

        // Only the first matching slot is replaced.
        int idx = Array.FindIndex(potentialNodes, (x) => x == target);

        if (idx >= 0)
        {
            potentialNodes[idx] = replace;
        }
    }

    public override void ReplacePreviousNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        if (previousNode == target)
        {
            previousNode = replace;
        }
    }

    protected override void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        Gizmos.DrawSphere(transform.position, 0.5f);

        if (potentialNodes == null)
        {
            return;
        }

        for (int i = 0; i < potentialNodes.Length; i++)
        {
            NPCNavigationNodeBase node = potentialNodes[i];

            if (node)
            {
                Gizmos.DrawLine(transform.position, node.transform.position);
            }
        }
    }
}
