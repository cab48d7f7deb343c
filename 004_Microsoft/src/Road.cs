/*
 * Represents a road as a chain of RoadNodeBase children in hierarchy order. Opening or closing the
 * road toggles only the first node. The speed limit is exposed as an int. Editor gizmos draw the
 * chain, coloured by node type and culled by distance and view.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Road : MonoBehaviour
{
    // Enum for road speeds that we can set within Unity to ease level design
    public enum RoadSpeed
    {
        /// <summary>
        /// Each value equals its mph number, so GetRoadSpeed's cast gives the limit directly; the
        /// default MPH60 gives 60.
        /// </summary>
        MPH70 = 70, // 70
        MPH60 = 60, // 60
        MPH50 = 50, // 50
        MPH40 = 40, // 40
        MPH30 = 30, // 30
        MPH20 = 20, // 20
        MPH10 = 10  // 10
    }
    
    [SerializeField] private RoadSpeed roadSpeed = RoadSpeed.MPH60;

    private RoadNodeBase[] nodes;
    
    private void Awake()
    {
        // Hierarchy order defines the chain, so the first child is the entry and the last child is
        // the end.
        this.nodes = GetComponentsInChildren<RoadNodeBase>();
    }

    private void OnDestroy()
    {
        this.nodes = null;
    }

    public void EnableRoad()
    {
        if (this.nodes == null || this.nodes.Length == 0)
        {
            return;
        }

        // Only the entry node is switched, which gates movement into the whole road.
        this.nodes[0]?.SetCanMoveToNode(true);
    }

    public void DisableRoad()
    {
        if (this.nodes == null || this.nodes.Length == 0)
        {
            return;
        }
        
        this.nodes[0]?.SetCanMoveToNode(false);
    }

    public RoadNodeBase[] GetRoadNodes()
    {
        return this.nodes;
    }

    public int GetRoadSpeed()
    {
        return (int)this.roadSpeed;
    }

    public RoadNodeBase GetEndRoadNode()
    {
        // Returns null for a road with no nodes.
        if (this.nodes.Length > 0)
        {
            return this.nodes[this.nodes.Length - 1];
        }

        return null;
    }
    
    private void OnDrawGizmos()
    {
        // Debug -- visualize the roads
        nodes = GetComponentsInChildren<RoadNodeBase>();

        Camera camera = Camera.current;
        if (!camera)
        {
            return;
        }
        
        if (nodes.Length >= 2)
        {
            Vector3 cameraPosition = camera.transform.position;
            
            for (int i = 0; i < nodes.Length - 1; i++)
            {
                RoadNodeBase nodeA = nodes[i];
                RoadNodeBase nodeB = nodes[i + 1];

                // Skips segments whose start node is at least 200 units from the camera (200
                // squared is 40000).
                if ((cameraPosition - nodeA.transform.position).sqrMagnitude >= 40000.0f)
                {
                    continue;
                }
                
                Color colorBridge = nodeB is RoadNodeBridge ? Color.magenta : Color.green;
                // Yellow for a decider, otherwise magenta for a bridge, otherwise green; red below
                // overrides all of these when either node has no next node.
                Color colorDecider = nodeB is RoadNodeRoadDecider ? Color.yellow : colorBridge;
            
                Gizmos.color = !nodeA.GetNextNode() || !nodeB.GetNextNode() ? Color.red : colorDecider;

                Vector3 nodeAViewportPos = camera.WorldToViewportPoint(nodes[i].transform.position);
                Vector3 nodeBViewportPos = camera.WorldToViewportPoint(nodes[i + 1].transform.position);

                // A point counts as in view when its viewport x and y are both in the range 0 to
                // 1.
                bool bAIsViewport = nodeAViewportPos.x >= 0 && nodeAViewportPos.x <= 1 && nodeAViewportPos.y >= 0 && nodeAViewportPos.y <= 1;
                bool bBIsViewport = nodeBViewportPos.x >= 0 && nodeBViewportPos.x <= 1 && nodeBViewportPos.y >= 0 && nodeBViewportPos.y <= 1;
                // A segment is drawn if either end is in view, but a sphere marks only the start
                // node.
                if (bAIsViewport || bBIsViewport)
                {
                    Gizmos.DrawLine(nodes[i].transform.position, nodes[i + 1].transform.position);
                }

                if (bAIsViewport)
                {
                    Gizmos.DrawSphere(nodes[i].transform.position, 0.5f);
                }
            }

            Gizmos.color = Color.yellow;
            // Cubes mark the first and last nodes, and they are drawn regardless of distance.
            Gizmos.DrawCube(nodes[0].transform.position, Vector3.one);
            Gizmos.DrawCube(nodes[nodes.Length - 1].transform.position, Vector3.one);
        }
    }

    /// <summary>
    /// When selected, every segment is drawn in blue with no culling.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.blue;
        
        // Debug -- visualize the roads
        nodes = GetComponentsInChildren<RoadNodeBase>();

        if (nodes.Length >= 2)
        {
            for (int i = 0; i < nodes.Length - 1; i++)
            {
                Gizmos.DrawLine(nodes[i].transform.position, nodes[i + 1].transform.position);
                Gizmos.DrawSphere(nodes[i].transform.position, 0.5f);
            }
        }
    }
}
