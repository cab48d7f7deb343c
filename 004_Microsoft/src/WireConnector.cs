/*
 * A trigger socket that asks any wire end entering it to attach, and records which wire is
 * attached once the end reports back.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
[RequireComponent(typeof(Rigidbody))]
public class WireConnector : MonoBehaviour
{
    const float BreakForce = 1000.0f;
    const float PullSpeed = 50.0f;

    const float SpringStrength = 15000.0f;
    const float TimeTillMaxStrength = 2.5f;

    [SerializeField]
    private Transform connectWireEnd;
    
    /// <summary>
    /// Stays null until the end's settle delay finishes. Other ends that enter in the meantime are
    /// still asked to connect.
    /// </summary>
    private Wire connected;

    private ConfigurableJoint wireJoint;

    // Called by unity

    private void OnTriggerEnter(Collider other)
    {
        if (!connected)
        {
            // Is wire end was within wine connector
            // Check if should connect
            WireEnd wireEnd = other.GetComponent<WireEnd>();
            if (wireEnd)
            {
                wireEnd.Connect(this);
            }
        }
    }

    public void OnWireConnected(Wire wire, WireEnd wireEnd)
    {
        connected = wire;
    }

    public void OnWireDisconnected(Wire wire, WireEnd wireEnd)
    {
        connected = null;
    }

}
