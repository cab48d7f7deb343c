/*
 * Drives a hovercraft rigidbody on the server and shares its speed with the other peers for the
 * engine sound. Each physics step, the server reads the latest input from PlayerHoverCraftInput
 * and applies thrust, a speed cap and a yaw torque. Every UpdatePacketInterval it divides its
 * horizontal speed by topSpeed and sends the result as an unreliable RPC. The other peers store
 * that value in ClientUpdate and pass the rebuilt speed to PlayerHoverCraftSound. Enabling the
 * vehicle swaps the collider materials, and turning optimization on disables the water objects.
 */
using System.Runtime.CompilerServices;
using Events;
using UnityEngine;
using UnityEngine.Serialization;
using PELLANOR.DWP2.WaterObjects;
using HawkNetworking;

[RequireComponent(typeof(PlayerHoverCraftInput))]
[RequireComponent(typeof(PlayerHoverCraftSound))]
public class PlayerHoverCraftMovement : PlayerVehicleSeaMovement
{
    /// <summary>
    /// Minimum number of seconds between speed packets. Between sends, clients keep the last value
    /// they received.
    /// </summary>
    private const float UpdatePacketInterval = 0.1f;
    private byte RPC_CLIENT_UPDATE;

    [SerializeField] private float topSpeed = 20;
    [SerializeField] private float accelerationSpeed = 15;
    [SerializeField] private float horizontalSpeed = 15;
    
    [SerializeField] private float rotationFrequency = 2;
    [SerializeField] private float rotationDamping = 2;
    
    [SerializeField] private PhysicMaterial offPhysicsMaterial;
    [SerializeField] private PhysicMaterial onPhysicsMaterial;

    [SerializeField] private WaterObject[] waterObjects;

    private PlayerHoverCraftInput input;
    private PlayerHoverCraftSound sound;

    private float updateTime;
    /// <summary>
    /// A single reused message. The server writes the normalized speed into it before each send,
    /// and clients overwrite it with each packet, so on a client GetCurrentSpeed reflects the last
    /// packet.
    /// </summary>
    private HoverCraftUpdate currentUpdate = new HoverCraftUpdate();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_UPDATE = networkObject.RegisterRPC(ClientUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // input and sound are assigned only here, so SimulateMovement and ClientUpdate depend on
        // NetworkStart having run first.
        input = GetComponent<PlayerHoverCraftInput>();
        sound = GetComponent<PlayerHoverCraftSound>();
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        PhysicMaterial physicsMaterial = bVehicleEnabled ? onPhysicsMaterial : offPhysicsMaterial;
        // GetComponentsInChildren includes the root object's own colliders, so every active
        // collider in the hierarchy gets the same driving or idle material.
        var colliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].sharedMaterial = physicsMaterial;
        }
    }

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (base.OnCheckIsOptimizedUpdated(bIsOptimized) == false)
        {
            return false;
        }
        
        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int i = 0; i < waterObjects.Length; i++)
            {
                // Water objects run only while the vehicle is not optimized.
                waterObjects[i].enabled = bIsOptimized == false;
            }
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();

        if (networkObject == null)
        {
            return;
        }

        if(networkObject.IsServer() && Time.time - updateTime >= UpdatePacketInterval)
        {
            // The speed is normalized by the top speed. For example, 10 units/s horizontally with
            // topSpeed 20 sends 0.5, and GetCurrentSpeed on a client turns that back into 10.
            currentUpdate.vehicleSpeedInput = GetCurrentSpeed() / topSpeed;
            updateTime = Time.time;

            // Sent to Others, so the server never receives its own packet. If an unreliable packet
            // is lost, clients keep the previous value until the next send.
            networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE, RPCRecievers.Others, currentUpdate.SerializeNonAlloc());
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if(networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Clients do not run SimulateMovement; on clients this component only tracks speed
            // through ClientUpdate.
            SimulateMovement(input.GetLatestInput());
        }
    }

    private void SimulateMovement(VehicleHoverCraftInput input)
    {
        // ForceMode.Acceleration ignores mass, so the response is forward input times
        // accelerationSpeed and sideways input times horizontalSpeed.
        rigidbody.AddForce(transform.forward * input.acceleration * accelerationSpeed, ForceMode.Acceleration);
        rigidbody.AddForce(transform.right * input.horizontal * horizontalSpeed, ForceMode.Acceleration);
        Vector3 velocity = rigidbody.velocity;
        float y = velocity.y;
        // The clamp measures the full 3D velocity but then restores the original y. Vertical speed
        // is therefore never capped, while the horizontal part shrinks by the clamp factor. For
        // example, (30, 0, 40) with topSpeed 20 becomes (12, 0, 16).
        velocity = Vector3.ClampMagnitude(velocity, topSpeed);
        velocity.y = y;
        rigidbody.velocity = velocity;

        // Only yaw follows the camera. Pitch and roll keep their current values in the target
        // rotation.
        Vector3 targetEuler = transform.eulerAngles;
        targetEuler.y = input.yCameraAngle;

        Vector3 torque = HawkMathUtils.ComputeTorque(rigidbody, Quaternion.Euler(targetEuler), rotationFrequency, rotationDamping);
        rigidbody.AddTorque(torque);
    }

    public float GetCurrentSpeed()
    {
        if (networkObject == null)
        {
            return 0;
        }

        // The server measures horizontal speed, ignoring y, which is the same value it normalizes
        // and sends. Clients scale the last received fraction back up by topSpeed. Without a
        // network object the speed is 0.
        if (networkObject.IsServer())
        {
            Vector3 vel = rigidbody.velocity;
            vel.y = 0;

            return vel.magnitude;
        }
        
        return currentUpdate.vehicleSpeedInput * topSpeed;
    }

    private void ClientUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Must read the layout that SerializeNonAlloc wrote on the server. The engine sound is
        // then updated immediately with the rebuilt speed.
        currentUpdate.Deserialize(reader.ReadBytesAndSize());
        sound.SetEngineSpeed(GetCurrentSpeed());
    }
}
