/*
 * Moves the bumper car on the server and shares its throttle with the other peers. The server
 * simulates only while there is a driver, storing the clamped throttle in carUpdate. Every peer
 * then runs UpdateCarUpdate, which at most every 0.1 s, and only while the engine is on, sets the
 * engine sound from carUpdate; on the server it also sends carUpdate to the other peers. Clients
 * overwrite carUpdate from that RPC, so their sound follows the server's last throttle.
 */
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;

public struct BumperCarUpdate : IHawkMessage
{
    public float currentSpeedInput;

    public void Deserialize(HawkNetReader reader)
    {
        currentSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(currentSpeedInput);
    }
}

[DisallowMultipleComponent]
public class PlayerBumperCarMovement : PlayerVehicleMovement
{
    private const float Speed = 500f;
    private const float SteerSpeed = 100f;
    private const float UpdateInterval = 0.1f;

    private byte RPC_CLIENT_CAR_UPDATE;

    private PlayerBumperCarInput carInput;
    private PlayerBumperCar bumperCar;
    private PlayerBumperCarSound bumperSound;
    private float updateTime;
    /// <summary>
    /// Last throttle, written by the simulation on the server and by the RPC on clients.
    /// </summary>
    private BumperCarUpdate carUpdate;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CAR_UPDATE = networkObject.RegisterRPC(ClientCarUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        bumperCar = GetComponent<PlayerBumperCar>();
        carInput = GetComponent<PlayerBumperCarInput>();
        bumperSound = GetComponent<PlayerBumperCarSound>();
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            if (bumperCar && bumperCar.GetDriverPlayerController())
            {
                SimulateMovement(carInput.GetLatestInput());
            }
        }

        UpdateCarUpdate();
    }

    private void UpdateCarUpdate()
    {
        if (Time.time - updateTime < UpdateInterval)
        {
            return;
        }
        // The timer advances even when the engine is off, so the interval is counted regardless of
        // engine state.
        updateTime = Time.time;

        if (!bumperCar || !bumperCar.IsEngineOn())
        {
            return;
        }

        if (networkObject != null)
        {
            if (bumperSound)
            {
                // Sound speed is throttle × 500, e.g. full throttle 1 gives 500.
                bumperSound.SetCurrentSpeed(carUpdate.currentSpeedInput * Speed);
            }

            if (networkObject.IsServer())
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_CAR_UPDATE, RPCRecievers.Others, carUpdate.SerializeNonAlloc());
            }
        }
    }

    private void SimulateMovement(BumperCarInput input)
    {
        if (!rigidbody)
        {
            return;
        }

        // Steering turns by steering × 100 × fixedDeltaTime degrees, e.g. 2° per step at full lock
        // with a 0.02 s step.
        var steering = Quaternion.AngleAxis(input.steering * SteerSpeed * Time.fixedDeltaTime, Vector3.up);
        rigidbody.MoveRotation(rigidbody.rotation * steering);

        var currentSpeed = input.acceleration;
        // Negative acceleration is clamped to zero, so the car cannot reverse.
        if (currentSpeed < 0f)
        {
            currentSpeed = 0f;
        }
        carUpdate.currentSpeedInput = currentSpeed;

        // Horizontal velocity is set directly, e.g. throttle 1 with a 0.02 s step gives 10 units/s
        // forward, while the existing vertical velocity is kept so gravity still acts.
        var velocity = transform.forward * currentSpeed * Speed * Time.fixedDeltaTime;
        velocity.y = rigidbody.velocity.y;
        rigidbody.velocity = velocity;
    }

    private void ClientCarUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        carUpdate = carUpdate.Deserialize(reader.ReadBytesAndSize());
    }
}
