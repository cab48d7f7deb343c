/*
 * Collects the child marker nodes in hierarchy order, so their array index is the checkpoint
 * order. It passes each node's hit on as onPlayerReachedNodeIndex with that index, and shows or
 * hides nodes per player using the finish, next, second and third materials.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public class RaceJobTrack : MonoBehaviour
{
    public Action<int, PlayerCharacter> onPlayerReachedNodeIndex;
    [SerializeField] private Material finishNodeMaterial;
    [SerializeField] private Material nextNodeMaterial;
    [SerializeField] private Material secondNodeMaterial;
    [SerializeField] private Material thirdNodeMaterial;

    /// <summary>
    /// Filled lazily by Awake or GetLastNodeIndex, whichever runs first.
    /// </summary>
    private RaceJobMarkerNode[] nodes;
    private void Awake()
    {
        if (nodes == null)
        {
            nodes = GetComponentsInChildren<RaceJobMarkerNode>();
        }
        if (nodes != null)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];
                if (node)
                {
                    // The index is copied per iteration so each handler reports its own node.
                    int nodeIndex = i;
                    node.onPlayerReachedNode += (n, p) => { OnPlayerCharacterHitNode(nodeIndex, p); };
                    node.HideAll();
                }
            }
        }
    }
    /// <summary>
    /// Called with only the controller, every index is -1 and all nodes are hidden for that player;
    /// if indices coincide, finish wins over next, then second, then third.
    /// </summary>
    public void DisplayNode(PlayerController playerController, int nextNodeIndex = -1, int secondNodeIndex = -1, int thirdNodeIndex = -1, int finishNodeIndex = -1)
    {
        if (nodes == null)
        {
            return;
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            if (i == finishNodeIndex)
            {
                nodes[i].Show(finishNodeMaterial, playerController);
            }
            else
            if (i == nextNodeIndex)
            {
                nodes[i].Show(nextNodeMaterial, playerController);
            }
            else if (i == secondNodeIndex)
            {
                nodes[i].Show(secondNodeMaterial, playerController);
            }
            else if (i == thirdNodeIndex)
            {
                nodes[i].Show(thirdNodeMaterial, playerController);
            }
            else
            {
                nodes[i].Hide(playerController);
            }
        }
    }
    void OnPlayerCharacterHitNode(int nodeIndex, PlayerCharacter character)
    {
        onPlayerReachedNodeIndex?.Invoke(nodeIndex, character);
    }
    public short GetLastNodeIndex()
    {
        if (nodes == null)
        {
            nodes = GetComponentsInChildren<RaceJobMarkerNode>();
        }

        // Gives -1 for an empty array, because the cast applies to Length - 1.
        return (short)(nodes != null ? (nodes.Length - 1) : 0);
    }
    public short GetNodeCount()
    {
        return (short)nodes.Length;
    }
    private void OnDrawGizmos()
    {
        UnityEngine.Gizmos.color = Color.green;
        RaceJobMarkerNode prevNode = null;
        // Links only direct children that carry a marker node, in hierarchy order.
        foreach (Transform t in transform)
        {
            if (t.TryGetComponent(out RaceJobMarkerNode node))
            {
                if (prevNode)
                {
                    UnityEngine.Gizmos.DrawLine(prevNode.transform.position, node.transform.position);
                }
                prevNode = node;
            }
        }
    }
}
