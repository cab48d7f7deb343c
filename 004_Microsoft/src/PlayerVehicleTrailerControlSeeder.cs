/*
 * Lets the driver of a towing vehicle switch a seeder trailer on and off, with the server deciding
 * and every peer applying the result. A button hint added while controlling calls SetSeederOn,
 * which only sends a request to the server. ServerRequestSeederChanged checks the sender and
 * broadcasts the value, and ClinetSeederChanged applies it through SetSeederOn_Internal. That
 * method toggles the ground impactor, particles, looping sound and a top speed cap on the parent
 * road vehicle. Update spins the blade while the seeder is on, and disconnecting the trailer turns
 * it off from the server.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class PlayerVehicleTrailerControlSeeder : PlayerVehicleTrailerControl
{
    /// <summary>
    /// Input action name used both to add and to remove the driver's hint, so both calls must use
    /// this same value.
    /// </summary>
    private const string ToggleSeeder = "Vehicle_Special_1";
    private const float BladeSpeed = 200f;

    [SerializeField, EventRef]
    private string seedSound = "event:/Vehicles/Farming_Seeding";
    [SerializeField]
    private MeshGroundDisplacementImpactor seedImpactor;
    [SerializeField]
    private ParticleSystem seedParticleSystem;
    [SerializeField]
    private Transform seedBladeTransform;
    [SerializeField]
    private LocalizedString turnOffSeederHint;
    [SerializeField]
    private LocalizedString turnOnSeederHint;

    private byte RPC_SERVER_REQUEST_SEEDER_CHANGED;
    private byte RPC_CLIENT_SEEDER_CHANGED;

    private bool bSeederOn;
    private EventInstance seedSoundInstance;

    protected override void Awake()
    {
        base.Awake();

        // Starts every instance off, so the impactor is inactive and the particles are stopped
        // before any RPC arrives.
        SetSeederOn_Internal(false);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_REQUEST_SEEDER_CHANGED = networkObject.RegisterRPC(ServerRequestSeederChanged);
        RPC_CLIENT_SEEDER_CHANGED = networkObject.RegisterRPC(ClinetSeederChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops immediately, with no fade-out, so the looping sound does not outlive the trailer.
        if (seedSoundInstance.isValid())
        {
            seedSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            seedSoundInstance.release();
        }
    }

    private void Update()
    {
        if (bSeederOn && seedBladeTransform)
        {
            // Multiplying on the right spins the blade about its own local up axis at 200 degrees
            // per second, about 3.3 degrees a frame at 60 frames per second.
            seedBladeTransform.transform.rotation *= Quaternion.AngleAxis(Time.deltaTime * BladeSpeed, Vector3.up);
        }
    }

    protected override void OnStartControling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerHint)
        {
            string hintText = null;
            // The hint text describes the opposite of the current state, since the action toggles
            // it.
            if (bSeederOn)
            {
                hintText = turnOffSeederHint.GetLocalizedString();
            }
            else
            {
                hintText = turnOnSeederHint.GetLocalizedString();
            }

            playerControllerHint.AddHint(this, ToggleSeeder, hintText, OnToggleSeederAction, GetConnectedLayer(), false);
        }
    }

    protected override void OnStopControling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerHint)
        {
            playerControllerHint.RemoveHint(this, ToggleSeeder);
        }
    }

    private void OnToggleSeederAction(InputHintData hintData, Rewired.Player player)
    {
        if (player.GetButtonDown(hintData.actionName))
        {
            SetSeederOn(!bSeederOn);
        }
    }

    protected override void OnTrailerDisconnected()
    {
        base.OnTrailerDisconnected();

        if (networkObject != null && networkObject.IsServer())
        {
            SetSeederOn(false);
        }
    }

    private void SetSeederOn(bool bSeederOn)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_SEEDER_CHANGED, RPCRecievers.Server, bSeederOn);
        }
    }

    private void SetSeederOn_Internal(bool bSeederOn)
    {
        this.bSeederOn = bSeederOn;

        if (seedImpactor)
        {
            seedImpactor.gameObject.SetActive(bSeederOn);
        }

        if (seedParticleSystem)
        {
            if (bSeederOn)
            {
                seedParticleSystem.Play();
            }
            else
            {
                seedParticleSystem.Stop();
            }
        }

        if (bSeederOn)
        {
            // Creates the sound only when no valid instance exists, so turning on twice does not
            // start a second loop.
            if (!seedSoundInstance.isValid())
            {
                seedSoundInstance = RuntimeManager.CreateInstance(seedSound);
                RuntimeManager.AttachInstanceToGameObject(seedSoundInstance, transform, rigidbody);
                seedSoundInstance.start();
            }

            PlayerVehicleRoad playerVehicleRoad = GetParentVehicle() as PlayerVehicleRoad;
            if (playerVehicleRoad)
            {
                PlayerVehicleRoadMovement roadMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                if (roadMovement)
                {
                    // Caps the towing road vehicle at 10 mph while seeding; turning off calls
                    // Reset on the same movement component instead.
                    roadMovement.SetTopSpeedMPH(10f);
                }
            }
        }
        else
        {
            if(seedSoundInstance.isValid())
            {
                seedSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                seedSoundInstance.release();
                // Clearing the handle makes isValid false, so the next switch-on creates a fresh
                // instance.
                seedSoundInstance.clearHandle();
            }

            PlayerVehicleRoad playerVehicleRoad = GetParentVehicle() as PlayerVehicleRoad;
            if (playerVehicleRoad)
            {
                PlayerVehicleRoadMovement roadMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                if (roadMovement)
                {
                    roadMovement.Reset();
                }
            }
        }

        RefreshControling();
    }

    private void ServerRequestSeederChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // Requests are ignored when no driver is connected, or when the sender neither owns that
        // driver nor is the host.
        if (!GetConnectedDriver())
        {
            return;
        }

        if (GetConnectedDriver().networkObject.GetOwner() != info.sender && !info.sender.IsHost)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        // The bool is read only after the checks pass and is sent to all receivers, the server
        // included, which applies it in ClinetSeederChanged.
        networkObject.SendRPC(RPC_CLIENT_SEEDER_CHANGED, true, RPCRecievers.All, reader.ReadBoolean());
    }

    private void ClinetSeederChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        SetSeederOn_Internal(reader.ReadBoolean());
    }
}
