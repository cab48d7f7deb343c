/*
 * Positions a train part by its connector points so that parts line up front to back.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerTrainConnector : MonoBehaviour
{
    [SerializeField] private Transform frontConnector;
    [SerializeField] private Transform behindConnector;

    // Move this object to connect to the current objects behind connector
    public void ConnectBehind(PlayerTrainConnector trainConnector)
    {
        if (!trainConnector) return;
        if (!trainConnector.behindConnector || !frontConnector)
            return;

        // Example: this object at z=0 with its front connector at z=2, joined to a behind point at
        // z=-5, moves to z=-7.
        Vector3 connectorOffset = frontConnector.position - transform.position;
        transform.position = trainConnector.behindConnector.position - connectorOffset;
    }


    // Getters
    public Transform GetFrontConnector()
    {
        return frontConnector;
    }

    public Transform GetBehindConnector()
    {
        return behindConnector;
    }
}
