using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

/// <summary>
/// All node types inherit from this node, and it defines their behaviour
/// Note this doesn't take into account that some NPCs may be ignored when traversing the graph
/// This is because it would likely make the UI for the nodes overwhelming but we can always add that functionality
/// </summary>
[DisallowMultipleComponent]
public abstract partial class NPCNavigationNodeBase : MonoBehaviour
{
    // The checks for what NPCs can transverse to the next node, however this doesn't take into account whether these NPCs may be ignored
    private List<Func<NPCNavigationNodeBase, PlayerNPCNavigation, bool>> nextNodeFunc = new List<Func<NPCNavigationNodeBase, PlayerNPCNavigation, bool>>();
    // Callback that triggers when an NPC reaches this node
    private HawkAction<NPCNavigationNodeBase, PlayerNPCNavigation> reachedNodeEvent = new HawkAction<NPCNavigationNodeBase, PlayerNPCNavigation>();

    // Replaces a next node with another one. Useful when a target node is dynamically added or removed
    public abstract void ReplaceNextNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace);

    // Replaces a previous node with another one. Useful when a target node is dynamically added or removed
    public abstract void ReplacePreviousNode(NPCNavigationNodeBase target, NPCNavigationNodeBase replace);

    // Gets the next node 
    public abstract NPCNavigationNodeBase GetNextNode();

    // Gets the previous node 
    public abstract NPCNavigationNodeBase GetPreviousNode();

    /// <summary>
    /// Clears the lists so delegates stop holding references to destroyed objects. Any later Add or
    /// IsAllowedNextNode call on this node throws.
    /// </summary>
    protected virtual void OnDestroy()
    {
        nextNodeFunc?.Clear();
        nextNodeFunc = null;
        reachedNodeEvent = null;
    }

    public void AddNextNodeFunc(Func<NPCNavigationNodeBase, PlayerNPCNavigation, bool> func)
    {
        nextNodeFunc.Add(func);
    }

    public void RemoveNextNodeFunc(Func<NPCNavigationNodeBase, PlayerNPCNavigation, bool> func)
    {
        nextNodeFunc.Remove(func);
    }

    public void AddReachedNodeCallback(Action<NPCNavigationNodeBase, PlayerNPCNavigation> action)
    {
        reachedNodeEvent.AddCallback(action);
    }

    public void RemoveReachedNodeCallback(Action<NPCNavigationNodeBase, PlayerNPCNavigation> action)
    {
        reachedNodeEvent.RemoveCallback(action);
    }

    // Called by the NPC's navigation when it reaches this node; raises the reached-node callbacks
    public virtual void OnReachedNode(PlayerNPCNavigation navigation)
    {
        reachedNodeEvent?.Invoke(this, navigation);
    }


    // Checks if the specified NPC can transverse to the next node
    public virtual bool IsAllowedNextNode(PlayerNPCNavigation navigation)
    {
        // Records whether any check failed, so the result is true only when every check returns
        // true. With no checks added it is true.
        bool bResult = false;

        for (int i = 0; i < nextNodeFunc.Count; i++)
        {
            var func = nextNodeFunc[i];
            // If any of these return false, the NPC cannot transverse to this node
            bResult |= func(this, navigation) == false;
        }

        return bResult == false;
    }

    protected virtual void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawSphere(transform.position, 0.5f);
    }
}
