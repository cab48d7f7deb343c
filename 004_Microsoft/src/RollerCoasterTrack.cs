/*
 * Draws editor gizmos for the child nodes in hierarchy order: a cube per node, green when it has a
 * next node and red when it has none, plus a line to the following child. The lines follow child
 * order, not the nextNode links. OnDrawGizmos fetches the nodes again on every draw, so edits show
 * up at once.
 */
using UnityEngine;

public class RollerCoasterTrack : MonoBehaviour
{
    private RollerCoasterNode[] rollerCoasterNodes;

    private void Awake()
    {
        rollerCoasterNodes = GetComponentsInChildren<RollerCoasterNode>();
    }

    private void OnDrawGizmos()
    {
        rollerCoasterNodes = GetComponentsInChildren<RollerCoasterNode>();
        if (rollerCoasterNodes.Length < 2)
        {
            return;
        }
        var i = 0;
        for (; i < rollerCoasterNodes.Length - 1; i++)
        {
            var node1 = rollerCoasterNodes[i];
            var node2 = rollerCoasterNodes[i + 1];
            if (node1.HasNextNode())
            {
                Gizmos.color = Color.green;
            }
            else
            {
                Gizmos.color = Color.red;
            }
            Gizmos.DrawCube(node1.transform.position, Vector3.one * 0.3f);
            if (node2)
            {
                Gizmos.DrawLine(node1.transform.position, node2.transform.position);
            }
        }
        // After the loop i equals Length - 1, so the last node's cube is drawn in the color chosen
        // for the node before it.
        if (i < rollerCoasterNodes.Length)
        {
            Gizmos.DrawCube(rollerCoasterNodes[i].transform.position, Vector3.one * 0.3f);
        }
    }
}
