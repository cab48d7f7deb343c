/*
 * Aims and fires a tank cannon from driver input. While any enter/exit interaction in the parents
 * has a driver, the server runs a fixed-step loop that turns both joints toward the latest input
 * and fires on a one-second cooldown. Every peer meanwhile runs a coroutine that plays the turret
 * sound while the turret joint turns. A shot spawns a networked projectile and tells all peers,
 * through an RPC accepted only from the host, to show a muzzle explosion. When no driver remains,
 * both loops stop and the sound is cued to end.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(PlayerTankCannonInput))]
public class PlayerTankCannon : HawkNetworkSubBehaviour
{
    const float SHOOT_TIME = 1;
    const float CANNON_POWER = 50;

    [SerializeField]
    private ConfigurableJoint cannonJoint;
    [SerializeField]
    private ConfigurableJoint turretJoint;
    [SerializeField]
    private ExplosionParticle explosionParticlePrefab;
    [SerializeField]
    private Transform shootTransform;
    [SerializeField]
    private GameObject shootDynamicObjectPrefab;
    [SerializeField, FMODUnity.EventRef]
    private string turretMoveSound = "event:/Vehicles/Tank_Turret_Move";

    PlayerTankCannonInput cannonInput;
    Quaternion cannonStart;
    Quaternion turretStart;
    float lastShootTime;
    ActionEnterExitInteract[] actionEnters;

    Coroutine fixedUpdateCoroutine;

    Coroutine cannonMoveSoundCoroutine;
    FMOD.Studio.EventInstance tankCannonEventInstance;

    byte RPC_CLIENT_SHOOT;

    private void Awake()
    {
        // Rest rotations. SimulateCannon applies the input angles relative to these.
        cannonStart = cannonJoint.transform.localRotation;
        turretStart = turretJoint.transform.localRotation;
    }

    private void OnDisable()
    {
        // Stops the turret sound at once when disabled, so it cannot keep playing.
        if (tankCannonEventInstance.isValid())
        {
            tankCannonEventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            tankCannonEventInstance.release();
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        cannonInput = GetComponent<PlayerTankCannonInput>();

        // The cannon is active while any of these seats has a driver.
        actionEnters = GetComponentsInParent<ActionEnterExitInteract>();
        for (int i = 0; i < actionEnters.Length; ++i)
        {
            actionEnters[i].onDriverChanged += OnDriverChanged;
        }

        // Applies the initial driver state, since no change event has fired yet.
        OnDriverChanged(null, null, null);
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        CheckTank();
    }

    private void CheckTank()
    {
        // Driver changes before NetworkStart are ignored.
        if (networkObject == null)
            return;

        bool bHasDriver = false;
        for (int i = 0; i < actionEnters.Length; ++i)
        {
            if (actionEnters[i])
            {
                // Null seats are skipped, and the loop stops at the first seat with a driver.
                bHasDriver = actionEnters[i].GetDriverController() != null;
                if (bHasDriver)
                {
                    break;
                }
            }
        }

        if (bHasDriver)
        {
            // Only the server simulates the joints and shooting.
            if (networkObject.IsServer() && fixedUpdateCoroutine == null)
            {
                fixedUpdateCoroutine = StartCoroutine(ServerFixedUpdate());
            }

            // The sound watcher runs on every peer, server included.
            if (cannonMoveSoundCoroutine == null)
            {
                cannonMoveSoundCoroutine = StartCoroutine(CannonMoveSoundCoroutine());
            }
        }
        else
        {
            if (fixedUpdateCoroutine != null)
            {
                StopCoroutine(fixedUpdateCoroutine);
                fixedUpdateCoroutine = null;
            }

            if (cannonMoveSoundCoroutine != null)
            {
                this.StopCoroutine(cannonMoveSoundCoroutine);
                cannonMoveSoundCoroutine = null;

                // Stop tank cannon movement.
                if (tankCannonEventInstance.isValid())
                {
                    // The cue ends the sound, and release plus clearHandle ensure the next
                    // movement creates a fresh instance.
                    tankCannonEventInstance.triggerCue();
                    tankCannonEventInstance.release();
                    tankCannonEventInstance.clearHandle();
                }
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SHOOT = networkObject.RegisterRPC(ClientShoot);
    }

    IEnumerator CannonMoveSoundCoroutine()
    {
        Quaternion lastRotation = turretJoint.transform.rotation;

        while (true)
        {
            yield return null;

            Quaternion currentRotation = turretJoint.transform.rotation;
            // The turret counts as moving if it turned more than 0.1° since the previous frame.
            // The sound is created on the first moving frame and cued to end on the first still
            // frame.
            if (Quaternion.Angle(currentRotation, lastRotation) > 0.1f)
            {
                if (!tankCannonEventInstance.isValid())
                {
                    tankCannonEventInstance = FMODUnity.RuntimeManager.CreateInstance(turretMoveSound);
                    FMODUnity.RuntimeManager.AttachInstanceToGameObject(tankCannonEventInstance, cannonJoint.transform, cannonJoint.transform.GetComponent<Rigidbody>());
                    tankCannonEventInstance.start();
                }
            }
            else
            {
                if (tankCannonEventInstance.isValid())
                {
                    tankCannonEventInstance.triggerCue();
                    tankCannonEventInstance.release();
                    tankCannonEventInstance.clearHandle();
                }
            }

            lastRotation = currentRotation;
        }
    }

    IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return fixedUpdate;

            // The server role is checked again on every physics step.
            if (networkObject.IsServer())
            {
                if (cannonInput.IsControlsEnabled())
                {
                    SimulateCannon(cannonInput.GetLatestInput());
                }
            }
        }
    }

    void SimulateCannon(VehicleTankCannonInput input)
    {
        // The cannon joint turns about up by yRotation. The turret joint turns about right by 10°
        // minus xRotation, so xRotation 0 gives 10° and xRotation 10 gives 0°.
        cannonJoint.targetRotation = cannonStart * Quaternion.AngleAxis(input.yRotation, Vector3.up);
        turretJoint.targetRotation = turretStart * Quaternion.AngleAxis(-input.xRotation + 10, Vector3.right);

        // lastShootTime starts at 0, so the first shot needs Time.time of at least 1. After that,
        // a shot at 3.2 s blocks the next one until 4.2 s.
        if (input.bShoot && (Time.time - lastShootTime) >= SHOOT_TIME)
        {
            SimulateShoot();
        }
    }

    void SimulateShoot()
    {
        lastShootTime = Time.time;

        // The muzzle effect RPC is sent even when no projectile prefab is set.
        networkObject.SendRPC(RPC_CLIENT_SHOOT, RPCRecievers.All);

        if (shootDynamicObjectPrefab && shootTransform)
        {
            // The callback receives the spawned behaviour and launches its rigidbody at 50 units
            // per second along the muzzle's forward direction.
            NetworkPrefab.SpawnNetworkPrefab(shootDynamicObjectPrefab, delegate (HawkNetworkBehaviour networkBehaviour)
            {
                if (networkBehaviour)
                {
                    Rigidbody projectileRigidbody = networkBehaviour.GetComponent<Rigidbody>();
                    if (projectileRigidbody)
                    {
                        projectileRigidbody.velocity = shootTransform.forward * CANNON_POWER;
                    }
                }
            }, shootTransform.position, shootTransform.rotation, null, true, true, false, true);
        }
    }

    void ClientShoot(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only shots announced by the host are shown.
        if (!info.sender.IsHost)
            return;

        if (shootTransform && explosionParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(explosionParticlePrefab, shootTransform.position, shootTransform.rotation, 1f, SoundRoom.None);
        }
    }
}
