/*
 * Network behaviour that, on the server and only when a target is set, moves its own rigidbody to
 * the target rigidbody's position every physics step; otherwise NetworkStart disables it. Rotation
 * is not followed.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PhysicsTarget : HawkNetworkBehaviour
{
    [SerializeField]
    private Rigidbody target;
    private Rigidbody rigidbody;

    protected override void Awake()
    {
        base.Awake();

        rigidbody = GetComponent<Rigidbody>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (!target || !networkObject.IsServer()) enabled = false;
    }

    private void FixedUpdate()
    {
        if (networkObject == null) return;

        rigidbody.MovePosition(target.position);
    }
}
