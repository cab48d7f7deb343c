/*
 * Server-only upright spring: each physics step it adds acceleration torque about the local z and
 * x axes in proportion to how far local roll and pitch are from zero, skipping an axis within 0.1
 * degrees.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PhysicsUpRightSpring : MonoBehaviour
{
    [SerializeField]
    private Transform centerOfMass;
    [SerializeField]
    private float force = 2f;
    private Rigidbody rigidbody;

    private void Start()
    {
        rigidbody = GetComponent<Rigidbody>();
        if(centerOfMass) rigidbody.centerOfMass = centerOfMass.localPosition;
        enabled = HawkNetworkManager.DefaultInstance.IsServer();
    }

    private void FixedUpdate()
    {
        Vector3 eulers = transform.localEulerAngles;

        // Example: a local z of 350 degrees gives a DeltaAngle of 10, so with force 2 it adds
        // torque 20 about the forward axis.
        float turnAmount = Mathf.DeltaAngle(eulers.z, 0);
        if(Mathf.Abs(turnAmount) >= 0.1f)
        {
            rigidbody.AddRelativeTorque(Vector3.forward * turnAmount * force, ForceMode.Acceleration);
        }

        turnAmount = Mathf.DeltaAngle(eulers.x, 0);
        if (Mathf.Abs(turnAmount) >= 0.1f)
        {
            rigidbody.AddRelativeTorque(Vector3.right * turnAmount * force, ForceMode.Acceleration);
        }
    }
}
