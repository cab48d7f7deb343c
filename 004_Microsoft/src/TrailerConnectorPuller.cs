/*
 * Pulls a nearby trailer connector part toward a target connector and attaches it once it is close
 * enough. The trigger remembers the latest connector part to enter and forgets it when that same
 * part leaves. FixedUpdate then drives the part's vehicle toward the target, but only on a copied
 * world object and at least three seconds after OnDisconnect.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class TrailerConnectorPuller : MonoBehaviour
{
    private const float PullStrength = 3f;
    private const float Wait = 3f;

    [SerializeField]
    private PlayerVehicleTrailerConnector pullTowardsConnector;

    private PlayerVehicleTrailerConnectorPart pullingPart;
    private float time;
    private WorldDynamicObject worldDynamicObject;

    private void Awake()
    {
        worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
    }

    private void FixedUpdate()
    {
        // time starts at zero, so before any disconnect, pulling is allowed once three seconds of
        // game time have passed.
        if (worldDynamicObject && !worldDynamicObject.IsOrignalObject() && Time.time - time >= Wait)
        { 
            if (pullingPart && !pullingPart.IsConnected() && pullTowardsConnector)
            {
                PlayerVehicleMovement vehicleMovement = pullingPart.GetComponentInParent<PlayerVehicleMovement>();
                if (vehicleMovement)
                {
                    Rigidbody rigidbody = vehicleMovement.GetRigidbody();
                    if (rigidbody)
                    {
                        Vector3 direction = pullTowardsConnector.transform.position - pullingPart.transform.position;
                        var directionNormalized = direction.normalized;
                        // Velocity is replaced every physics step with 3 units per second toward
                        // the connector; a part 1.5 units away reaches it in about half a second.
                        rigidbody.velocity = directionNormalized * PullStrength;

                        if (direction.magnitude <= 0.05f)
                        {
                            pullTowardsConnector.AttachTrailer(pullingPart);
                        }
                    }
                }
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerVehicleTrailerConnectorPart connectorPart = other.GetComponent<PlayerVehicleTrailerConnectorPart>();
        if (connectorPart)
        {
            pullingPart = connectorPart;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponent<PlayerVehicleTrailerConnectorPart>() == pullingPart)
        {
            pullingPart = null;
        }
    }

    public void OnDisconnect()
    {
        time = Time.time;
    }
}
