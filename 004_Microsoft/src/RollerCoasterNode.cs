/*
 * A single point on a coaster track. It links to the next node, sets a target speed through an
 * enum index into a fixed table, and counts a position as arrived when it is within 0.5 units.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RollerCoasterNode : MonoBehaviour
{
    private const float ApproximatelyDistance = 0.5f;

    [SerializeField]
    private RollerCoasterNode nextNode = default;

    private enum RollerCoasterSpeed
    {
        Slow, // 7.2 km/h
        Normal,
        Fast,
        SuperFast,
        Insane
    }

    /// <summary>
    /// Read by enum index from Slow to Insane, so the order of this table must match the order of
    /// the enum.
    /// </summary>
    private static readonly float[] speeds =
    {
        2, 5, 10, 15, 30
    };

    [SerializeField]
    private RollerCoasterSpeed speedType = RollerCoasterSpeed.Normal;

    public RollerCoasterNode GetNextNode()
    {
        return nextNode;
    }

    public float GetSpeed()
    {
        return speeds[(int)speedType];
    }

    public bool HasNextNode()
    {
        return nextNode != null;
    }

    public bool IsApproximatelyThere(Vector3 position)
    {
        return Vector3.Distance(transform.position, position) <= ApproximatelyDistance;
    }

    /// <summary>
    /// Turns this node to face the next one, with world up as up, before linking. Carts slerp
    /// toward a node's rotation, so this sets their facing along the segment; a null link clears
    /// the reference without rotating.
    /// </summary>
    public void SetNextNode(RollerCoasterNode nextNode)
    {
        if (nextNode != null)
        {
            transform.LookAt(nextNode.transform, Vector3.up);
        }
        this.nextNode = nextNode;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawCube(transform.position, Vector3.one * 0.4f);
    }
}
