/*
 * Runs a research parachute whose open state is the animator's bOpen flag, which a server-sent RPC
 * sets on every peer. Animation events start and stop a fixed-step coroutine that caps the falling
 * speed and turns the body upright unless it is rising fast. Two virtual hooks let subclasses
 * change the target rotation and the horizontal damping.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WeatherResearchParachute : HawkNetworkSubBehaviour
{
    /// <summary>
    /// This is the cap on downward speed, in units per second.
    /// </summary>
    private const float MaxFall = 3.0f;

    [SerializeField]
    protected Rigidbody rigidbody;

    [SerializeField]
    protected Animator animator;

    private Coroutine simulatePhysicsCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_CHUTE_OPEN = networkObject.RegisterRPC(ClientSetChuteOpen, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void AnimationEvent_StartSimulatingPhysics()
    {
        if(simulatePhysicsCoroutine != null)
        {
            StopCoroutine(simulatePhysicsCoroutine);
        }

        // Any running loop is stopped first, so an event fired again leaves only one loop running.
        simulatePhysicsCoroutine = StartCoroutine(SimulatePhysics());
    }

    private void AnimationEvent_StopSimulatingPhysics()
    {
        if (simulatePhysicsCoroutine != null)
        {
            StopCoroutine(simulatePhysicsCoroutine);
            simulatePhysicsCoroutine = null;
        }
    }

    private byte RPC_CLIENT_SET_CHUTE_OPEN;

    protected void ServerSetChuteOpen(bool bOpen)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // The state is compared with the animator flag, so no RPC is sent when the chute is
        // already in that state.
        if (IsChuteOpen() == bOpen)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_CHUTE_OPEN, true, RPCRecievers.All, bOpen);
    }

    private IEnumerator SimulatePhysics()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return waitForFixedUpdate;

            // Clamp Y velocity
            Vector3 velocity = rigidbody.velocity;
            // Only downward speed is clamped, e.g. -5 becomes -3, while upward speed is unbounded.
            velocity.y = Mathf.Clamp(velocity.y, -MaxFall, float.MaxValue);

            // With MaxFall at 3 the threshold is 0.9, so the upright torque applies only while
            // vertical speed is below 0.9.
            if (velocity.y < MaxFall * 0.3f)
            {
                Quaternion targetRotation;
                if (!SimulateFallingPhysicsRotationOverride(out targetRotation, rigidbody))
                {
                    // The default target keeps only the yaw and zeroes pitch and roll, so the body
                    // hangs level.
                    targetRotation = Quaternion.AngleAxis(rigidbody.rotation.eulerAngles.y, Vector3.up);
                }

                Vector3 torque = HawkMathUtils.ComputeTorque(rigidbody, targetRotation, 1.0f, 0.3f);
                rigidbody.AddTorque(torque);
            }

            // The hook sees the clamped velocity, and its changes are written back to the
            // rigidbody.
            SimulatePhysicsOverride(rigidbody, ref velocity);
            rigidbody.velocity = velocity;
        }
    }

    protected virtual bool SimulateFallingPhysicsRotationOverride(out Quaternion targetRotation, Rigidbody rigidbody)
    {
        targetRotation = Quaternion.identity;
        return false;
    }

    protected virtual void SimulatePhysicsOverride(Rigidbody rigidbody, ref Vector3 velocity)
    {
        // Horizontal speed moves toward zero at 10 units per second each second. For example, a
        // fixedDeltaTime of 0.02 gives 0.2 per step, so 4 falls to 0 in 20 steps.
        float acceleration = Time.fixedDeltaTime * 10.0f;
        velocity.x = Mathf.MoveTowards(velocity.x, 0.0f, acceleration);
        velocity.z = Mathf.MoveTowards(velocity.z, 0.0f, acceleration);
    }

    private void ClientSetChuteOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        animator.SetBool("bOpen", reader.ReadBoolean());
    }

    public bool IsChuteOpen()
    {
        // The open state is read from the animator and is not kept in a separate field.
        return animator.GetBool("bOpen");
    }
}
