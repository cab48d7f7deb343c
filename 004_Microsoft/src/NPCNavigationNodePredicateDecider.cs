using System;
using UnityEngine;

// This decider will use predicates so we can dynamically add and remove nodes based on conditions. This is a bit more versatile over the normal decider
// Note the order the predicates are defined in also picks which node fist. This is so we can define some predicates that far up the list take priority over others

[Serializable]
public class NPCNavigationNodePredicateDeciderData
{
    [SerializeField]
    private NPCNavigationNodeBase[] potentialNodes;
    [SerializeField]
    private PredicateComponent[] predicates;

    /// <summary>
    /// Every predicate must be true. With null predicates, only the node list decides.
    /// </summary>
    public bool CanUse(out NPCNavigationNodeBase node)
    {
        node = null;

        if (predicates != null)
        {
            // The predicates dictate whether this element of predicates can find a node from potentialnodes
            for (int i = 0; i < predicates.Length; i++)
            {
                PredicateComponent predicate = predicates[i];

                if (!predicate.IsTrue())
                {
                    return false;
                }
            }
        }

        // Always pick a random node after the predicates determine we can use them
        if (potentialNodes != null && potentialNodes.Length > 0)
        {
            int idx = UnityEngine.Random.Range(0, potentialNodes.Length);
            node = potentialNodes[idx];
            // Converts the node to bool through Unity's implicit conversion, so a null or
            // destroyed entry fails this element even though the predicates passed.
            return node;
        }

        return false;
    }

    public void ReplaceNextNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        if (potentialNodes != null)
        {
            for (int i = 0; i < potentialNodes.Length; i++)
            {
                // Replaces every match in the list, not just the first.
                if (potentialNodes[i] == target)
                {
                    potentialNodes[i] = replace;
                }
            }
        }
    }
}

public class NPCNavigationNodePredicateDecider : NPCNavigationNodeBase
{
    [SerializeField]
    private NPCNavigationNodePredicateDeciderData[] deciderDatas;
    [SerializeField]
    private NPCNavigationNodeBase previousNode;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        deciderDatas = null;
        previousNode = null;
    }

    public override NPCNavigationNodeBase GetNextNode()
    {
        if (deciderDatas != null)
        {
            // Get the first decider data we can use
            // The order of these elements dictate the priority
            foreach (var deciderData in deciderDatas)
            {
                if (deciderData.CanUse(out NPCNavigationNodeBase node))
                {
                    return node;
                }
            }
        }

        return null;
    }

    public override NPCNavigationNodeBase GetPreviousNode()
    {
        return previousNode;
    }

    public override void ReplaceNextNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        // A null deciderDatas array throws here, unlike GetNextNode, which checks for it.
        foreach (var deciderData in deciderDatas)
        {
            deciderData.ReplaceNextNode(target, replace);
        }
    }

    public override void ReplacePreviousNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace)
    {
        if (previousNode == target)
        {
            previousNode = replace;
        }
    }
}
