/*
 * Names the node where the carts start and where each ride ends.
 */
using UnityEngine;

public class RollerCoasterRide : MonoBehaviour
{
    [SerializeField]
    private RollerCoasterNode startNode = default;

    public RollerCoasterNode GetStartNode()
    {
        return startNode;
    }
}
