/*
 * Trigger-driven hitch that attaches the vehicle to a trailer part. When a collider carrying a
 * PlayerVehicleTrailerConnectorPart enters this sphere, the part is asked to connect, and on
 * success the part and its vehicle are recorded. Unattaching clears both records, stamps the time
 * and tells the parent vehicle's puller.
 */
using UnityEngine;

/// <summary>
/// Connector that allows for interactable connections to vehicles.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
public class PlayerVehicleTrailerConnector : MonoBehaviour
{
    /// <summary>
    /// Cooldown in seconds, measured against Time.time, before triggers may attach again after an
    /// unattach.
    /// </summary>
    const float Wait = 3.0f;

    PlayerVehicle connectedVehicle;
    PlayerVehicleTrailerConnectorPart connectedPart;

    float time;

    public void AttachTrailer(PlayerVehicleTrailerConnectorPart connectorPart)
    {
        // Only one part can be attached at a time, so a second part entering is ignored.
        if (connectedPart)
        {
            return;
        }

        // The part makes the decision, so nothing is recorded when it refuses.
        if (connectorPart.Connect(this))
        {
            connectedPart = connectorPart;
            connectedVehicle = connectorPart.GetPlayerVehicle();
        }
    }

    public void UnattachTrailer()
    {
        connectedPart = null;
        connectedVehicle = null;
        time = Time.time;

        // When disconnecting, notify the connector puller.
        PlayerVehicle playerVehicle = GetComponentInParent<PlayerVehicle>();
        if (playerVehicle)
        {
            TrailerConnectorPuller connectorPuller = playerVehicle.GetComponentInChildren<TrailerConnectorPuller>();
            if (connectorPuller)
            {
                connectorPuller.OnDisconnect();
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Example: after an unattach at Time.time 10, triggers are ignored until 13.
        if ((Time.time - time) < Wait)
        {
            return;
        }

        PlayerVehicleTrailerConnectorPart connectorPart = other.GetComponent<PlayerVehicleTrailerConnectorPart>();
        if (connectorPart)
        {
            AttachTrailer(connectorPart);
        }
    }

    public PlayerVehicle GetConnectedVehicle()
    {
        return connectedVehicle;
    }
}
