/*
 * The server calls SetIsOn, which switches the belt locally and sends a buffered RPC to the other
 * peers. Every peer then ramps currentSpeed in Update and moves the tracked non-kinematic
 * rigidbodies in FixedUpdate. The set of tracked bodies is kept by the collision callbacks.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// A belt that carries the rigidbodies lying on it along its forward axis while it is on. The
/// server switches it; every peer eases its current speed towards the belt speed (or zero).
/// </summary>
public class ConveyorBeltPlatform : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float speed = 2.0f;

    [SerializeField]
    private float acceleration = 4.0f;

    [SerializeField]
    private bool bStartOn = true;

    public Action<bool> onConveyorBeltOnChanged;
    public Action<float> onConveyorBeltCurrentSpeedChanged;

    private byte RPC_CLIENT_SET_ON;

    private bool bIsOn;
    private float currentSpeed;
    private readonly List<Rigidbody> rigidbodiesOnBelt = new List<Rigidbody>();

    private void Awake()
    {
        bIsOn = bStartOn;
        // A belt that starts on runs at full speed at once, without ramping up.
        currentSpeed = bIsOn ? speed : 0.0f;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn, RPCValidateMask.Server);
    }

    /// <summary>
    /// Server: switches the belt on every peer (late joiners get the last state).
    /// </summary>
    public void SetIsOn(bool isOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetIsOn_Internal(isOn);
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.OthersBuffered, isOn);
    }

    /// <summary>
    /// Switches the belt on this peer only.
    /// </summary>
    public void SetIsOn_Internal(bool bOn)
    {
        // Repeated calls with the same state return here, so onConveyorBeltOnChanged fires only on
        // an actual change.
        if (bIsOn == bOn)
        {
            return;
        }

        bIsOn = bOn;
        onConveyorBeltOnChanged?.Invoke(bIsOn);
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        SetIsOn_Internal(reader.ReadBoolean());
    }

    private void Update()
    {
        float targetSpeed = bIsOn ? speed : 0.0f;
        if (currentSpeed != targetSpeed)
        {
            // Speed changes by at most acceleration × deltaTime per frame: with speed 2 and
            // acceleration 4 the belt goes from 0 to 2 in 0.5 s. Listeners are told the new speed
            // each frame until it arrives.
            currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, acceleration * Time.deltaTime);
            onConveyorBeltCurrentSpeedChanged?.Invoke(currentSpeed);
        }
    }

    private void FixedUpdate()
    {
        if (currentSpeed == 0.0f)
        {
            return;
        }

        // Each physics step moves bodies by currentSpeed × fixedDeltaTime along the belt's forward
        // axis, for example 2 × 0.02 = 0.04 units.
        Vector3 step = transform.forward * (currentSpeed * Time.fixedDeltaTime);
        // Walking backwards lets destroyed bodies be removed without skipping the next entry.
        for (int i = rigidbodiesOnBelt.Count - 1; i >= 0; i--)
        {
            Rigidbody body = rigidbodiesOnBelt[i];
            if (!body)
            {
                rigidbodiesOnBelt.RemoveAt(i);
                continue;
            }
            // Kinematic bodies stay in the list but are not moved.
            if (!body.isKinematic)
            {
                body.MovePosition(body.position + step);
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        Rigidbody body = collision.rigidbody;
        // A body touching with several colliders is listed only once.
        if (body && !rigidbodiesOnBelt.Contains(body))
        {
            rigidbodiesOnBelt.Add(body);
        }
    }

    private void OnCollisionExit(Collision collision)
    {
        Rigidbody body = collision.rigidbody;
        if (body)
        {
            rigidbodiesOnBelt.Remove(body);
        }
    }

    public bool IsOn()
    {
        return bIsOn;
    }

    public float GetSpeed()
    {
        return speed;
    }

    public float GetCurrentSpeed()
    {
        return currentSpeed;
    }
}
