/*
 * Drives how a road vehicle looks, sounds and handles as it takes damage, on top of the shared
 * destructable base. Each health update picks a body mesh, a smoke effect, a speed multiplier, a
 * light state and one-shot effects from the current destruction stage. Leaving the Fine stage
 * starts a per-frame coroutine that swings the joint pieces from the vehicle's speed. At zero
 * health the server waits six seconds, spawns a destroyed-vehicle prefab in the same pose, hands
 * over enter/exit interaction and destroys this vehicle. The played-effect flags carry over to a
 * replacement and are cleared on reset, so each one-shot fires once per vehicle life.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class PlayerVehicleRoadDestructable : PlayerVehicleDestructable
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string damagedMeshChangeSound = "event:/Vehicles/Vehicle_BodyDamaged_Small";

    /// <summary>
    /// Raised on the server after the destroyed prefab has spawned, with this component and the
    /// spawned object, just before this vehicle is destroyed.
    /// </summary>
    public System.Action<PlayerVehicleDestructable, HawkNetworkBehaviour> onServerDestructableVehicleReplaced;

    /// <summary>
    /// Raised with true when the body switches to the damaged mesh and with false when it switches
    /// back; a health update that leaves the mesh unchanged does not raise it.
    /// </summary>
    public System.Action<bool> onVehicleMeshDamagedChanged;

    [SerializeField]
    private VehicleRoadDestructableJointPiece[] jointPieces;

    [SerializeField]
    private BaseParticleInstance damagedSmokeParticle, veryDamagedSmokeParticle, destroyedSmokeParticle;

    [SerializeField]
    private BaseParticleInstance[] bodyDamagedParticleOneShots;

    [SerializeField]
    private BaseParticleInstance[] jointFallenParticleOneShots;

    [SerializeField]
    private MeshFilter bodyFilter;

    [SerializeField]
    private Mesh fineBodyMesh, damagedBodyMesh;

    [SerializeField]
    private VehicleRoadDestructableMeshChange[] externalDamgeMeshes;

    [SerializeField]
    private AssetReference destroyedVehiclePrefab;

    [SerializeField]
    private GameObject[] hideWhenJointsFallOff;

    [SerializeField]
    private GameObject[] hideWhenBodyIsDamaged;

    /// <summary>
    /// Seconds between health reaching zero on the server and the swap to the destroyed prefab.
    /// </summary>
    private const float TimeTillExplodeWhenOnFire = 6f;

    private PlayerVehicleRoadMovement roadMovement;

    private PlayerVehicleRoadSound roadSound;

    private PlayerVehicleRoadLight roadLight;

    private Coroutine onFireCoroutine;

    private Coroutine updateJointPhysicsCoroutine;

    /// <summary>
    /// Records whether this component holds a handle on the light component, so DisableLights and
    /// EnableLights are called in matching pairs; the light component keeps a list of handles, and
    /// a second add would need a second remove.
    /// </summary>
    private bool bDisabledLights;

    /// <summary>
    /// Set once the matching one-shot effects have played; copied to a replacement vehicle and
    /// cleared in OnResetVehicle.
    /// </summary>
    private bool bPlayedBodyDamagedParticleOneShots;

    private bool bPlayedJointFallenParticleOneShots;

    protected override void Awake()
    {
        base.Awake();
        // Joint pieces are initialised once, here; OnResetVehicle later calls Reset on them rather
        // than initialising them again.
        for (int i = 0; i < jointPieces.Length; i++)
        {
            jointPieces[i].Initalize();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Any of these lookups may return null; roadSound and roadLight are checked before each
        // use, while roadMovement is used directly.
        roadMovement = GetComponent<PlayerVehicleRoadMovement>();
        roadLight = GetComponent<PlayerVehicleRoadLight>();
        roadSound = GetComponent<PlayerVehicleRoadSound>();
    }

    protected override void OnVehicleReplacement(PlayerVehicleDestructable replacement)
    {
        base.OnVehicleReplacement(replacement);
        // Copies the played-effect flags so the replacement does not repeat one-shot particles
        // that already played on this vehicle.
        if (replacement && replacement is PlayerVehicleRoadDestructable playerVehicleRoadDestructable)
        {
            playerVehicleRoadDestructable.bPlayedBodyDamagedParticleOneShots = bPlayedBodyDamagedParticleOneShots;
            playerVehicleRoadDestructable.bPlayedJointFallenParticleOneShots = bPlayedJointFallenParticleOneShots;
        }
    }

    private void OnDestroy()
    {
        damagedSmokeParticle.StopAndClear();
        veryDamagedSmokeParticle.StopAndClear();
        destroyedSmokeParticle.StopAndClear();
    }

    protected override void OnResetVehicle()
    {
        base.OnResetVehicle();
        for (int i = 0; i < jointPieces.Length; i++)
        {
            jointPieces[i].Reset();
        }
        bPlayedBodyDamagedParticleOneShots = false;
        bPlayedJointFallenParticleOneShots = false;
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);
        // When the vehicle is enabled again, the sound component gets the current health so its
        // damage setting matches the vehicle.
        if (bVehicleEnabled && roadSound)
        {
            roadSound.SetDamage(GetHealth());
        }
    }

    protected override void OnUpdatedDestructionStage(RoadDestructableStage stage)
    {
        base.OnUpdatedDestructionStage(stage);
        // Back at Fine the joint coroutine is stopped. Any worse stage starts it once, and only on
        // an active object, because Unity cannot start a coroutine on an inactive GameObject.
        if (stage == RoadDestructableStage.Fine)
        {
            if (updateJointPhysicsCoroutine != null)
            {
                StopCoroutine(updateJointPhysicsCoroutine);
                updateJointPhysicsCoroutine = null;
            }
        }
        else if (updateJointPhysicsCoroutine == null && gameObject.activeInHierarchy)
        {
            updateJointPhysicsCoroutine = StartCoroutine(UpdateJointPhysicsVehicle());
        }
    }

    private IEnumerator UpdateJointPhysicsVehicle()
    {
        while (true)
        {
            // Yields first, so joint updates begin the frame after the coroutine starts and then
            // run once per frame until it is stopped.
            yield return null;
            UpdateJointPieces();
        }
    }

    private void UpdateJointPieces()
    {
        // Speeds under 10 in magnitude give no swing; above that, 10 is taken off. Example: a
        // speed of 25 becomes 15, and at a 0.02 s frame the swing is -15 × 0.02 × 15 = -4.5, which
        // goes to every joint piece.
        float currentSpeed = roadMovement.GetCurrentSpeed();
        float speedSign = Mathf.Sign(currentSpeed);
        // Scales with gravity and frame time: with gravity.y of -9.81 and a 0.02 s frame, maxDelta
        // is about 2.94.
        float maxDelta = -Physics.gravity.y * Time.deltaTime * 15f;
        currentSpeed = Mathf.Abs(currentSpeed);
        if (currentSpeed < 10f)
        {
            currentSpeed = 0f;
        }
        else
        {
            currentSpeed -= 10f * speedSign;
            currentSpeed *= speedSign;
        }
        float swing = -currentSpeed * Time.deltaTime * 15f;
        // A swing smaller than 0.1 either way counts as no swing.
        if (Mathf.Abs(swing) < 0.1f)
        {
            swing = 0f;
        }
        for (int i = 0; i < jointPieces.Length; i++)
        {
            jointPieces[i].Update(swing, maxDelta);
        }
    }

    protected override void OnHealthUpdated(short health)
    {
        base.OnHealthUpdated(health);
        if (roadSound)
        {
            roadSound.SetDamage(health);
        }
        bool bDamagedSmoke = false;
        bool bVeryDamagedSmoke = false;
        bool bDestroyedSmoke = false;
        Mesh mesh = null;
        // The Fine stage keeps the fine mesh and every other stage uses the damaged mesh. Handling
        // drops to 0.8 at VeryDamaged and 0.6 at Destroyed. Each smoke effect belongs to a single
        // stage, so at most one plays.
        switch (currentDestructableStage)
        {
            case RoadDestructableStage.Fine:
                mesh = fineBodyMesh;
                roadMovement.SetDamageSpeedMul(1f);
                break;
            case RoadDestructableStage.MinorDamaged:
                mesh = damagedBodyMesh;
                roadMovement.SetDamageSpeedMul(1f);
                break;
            case RoadDestructableStage.Damaged:
                mesh = damagedBodyMesh;
                bDamagedSmoke = true;
                roadMovement.SetDamageSpeedMul(1f);
                break;
            case RoadDestructableStage.VeryDamaged:
                mesh = damagedBodyMesh;
                bVeryDamagedSmoke = true;
                roadMovement.SetDamageSpeedMul(0.8f);
                break;
            case RoadDestructableStage.Destroyed:
                mesh = damagedBodyMesh;
                bDestroyedSmoke = true;
                roadMovement.SetDamageSpeedMul(0.6f);
                break;
        }
        // Joint pieces are shown only while the stage passes both comparisons. The joints count as
        // fallen whenever they are not hanging and the stage is not Fine, and the fallen one-shot
        // particles then play only once.
        bool bJointsHanging = currentDestructableStage <= RoadDestructableStage.MinorDamaged && currentDestructableStage > RoadDestructableStage.VeryDamaged;
        for (int i = 0; i < jointPieces.Length; i++)
        {
            jointPieces[i].SetVisible(bJointsHanging);
        }
        bool bJointsFallen = !bJointsHanging && currentDestructableStage != RoadDestructableStage.Fine;
        if (bJointsFallen && !bPlayedJointFallenParticleOneShots)
        {
            bPlayedJointFallenParticleOneShots = true;
            for (int j = 0; j < jointFallenParticleOneShots.Length; j++)
            {
                jointFallenParticleOneShots[j].PopPlayPush(SoundRoom.None);
            }
        }
        // These objects stay active only while the joints have not fallen, and a later update
        // reactivates them once the joints no longer count as fallen.
        if (hideWhenJointsFallOff != null)
        {
            for (int k = 0; k < hideWhenJointsFallOff.Length; k++)
            {
                hideWhenJointsFallOff[k].SetActive(!bJointsFallen);
            }
        }
        damagedSmokeParticle.SetPlaying(bDamagedSmoke);
        veryDamagedSmokeParticle.SetPlaying(bVeryDamagedSmoke);
        destroyedSmokeParticle.SetPlaying(bDestroyedSmoke);
        // The change is measured before the assignment, so the external meshes, the event and the
        // damage sound fire only when the body mesh actually switches.
        bool bMeshChanged = bodyFilter.sharedMesh != mesh;
        bodyFilter.sharedMesh = mesh;
        bool bBodyDamaged = mesh == damagedBodyMesh;
        if (bMeshChanged)
        {
            if (externalDamgeMeshes != null)
            {
                for (int l = 0; l < externalDamgeMeshes.Length; l++)
                {
                    externalDamgeMeshes[l].SetDamaged(bBodyDamaged);
                }
            }
            onVehicleMeshDamagedChanged?.Invoke(bBodyDamaged);
        }
        if (bBodyDamaged)
        {
            if (bMeshChanged && !string.IsNullOrEmpty(damagedMeshChangeSound) && roadSound)
            {
                roadSound.PlayOneShot(damagedMeshChangeSound, true, true, true, null);
            }
            // Lights go off at the first damaged update and come back when a later update shows an
            // undamaged body; the flag keeps exactly one handle registered.
            if (!bDisabledLights)
            {
                bDisabledLights = true;
                if (roadLight)
                {
                    roadLight.DisableLights(this);
                }
            }
            if (!bPlayedBodyDamagedParticleOneShots)
            {
                bPlayedBodyDamagedParticleOneShots = true;
                if (bodyDamagedParticleOneShots != null)
                {
                    for (int m = 0; m < bodyDamagedParticleOneShots.Length; m++)
                    {
                        bodyDamagedParticleOneShots[m].PopPlayPush(SoundRoom.None);
                    }
                }
            }
        }
        else if (bDisabledLights)
        {
            bDisabledLights = false;
            if (roadLight)
            {
                roadLight.EnableLights(this);
            }
        }
        // Unlike the one-shots, these objects follow the body state both ways on every update.
        if (hideWhenBodyIsDamaged != null)
        {
            for (int n = 0; n < hideWhenBodyIsDamaged.Length; n++)
            {
                hideWhenBodyIsDamaged[n].SetActive(!bBodyDamaged);
            }
        }
        // The burn-out timer starts only on the server, only at exactly zero health, and only if
        // it is not already running.
        if (health == 0 && onFireCoroutine == null && networkObject.IsServer())
        {
            onFireCoroutine = StartCoroutine(OnFire());
        }
    }

    private IEnumerator OnFire()
    {
        // After the delay, nothing happens unless the object has a PlayerVehicle component.
        yield return new WaitForSeconds(TimeTillExplodeWhenOnFire);
        PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
        if (playerVehicle)
        {
            // With no valid prefab reference the vehicle is simply destroyed. Otherwise
            // destruction waits for the spawn callback, which destroys the vehicle even when the
            // spawn returns nothing.
            if (destroyedVehiclePrefab.RuntimeKeyIsValid())
            {
                NetworkPrefab.SpawnNetworkPrefab(destroyedVehiclePrefab, delegate (HawkNetworkBehaviour x)
                {
                    if (x)
                    {
                        // Enter/exit interaction moves to the spawned wreck before listeners hear
                        // of the replacement and before this object is destroyed.
                        ActionEnterExitInteract interact = GetComponent<ActionEnterExitInteract>();
                        ActionEnterExitInteract replacementInteract = x.GetComponent<ActionEnterExitInteract>();
                        ActionEnterExitInteract.Transfer(interact, replacementInteract);
                        onServerDestructableVehicleReplaced?.Invoke(this, x);
                    }
                    playerVehicle.DestroyGameObject();
                }, transform.position, transform.rotation, null, true, true, false, true);
            }
            else
            {
                playerVehicle.DestroyGameObject();
            }
        }
    }
}
