/*
 * Runs a UFO tractor beam in which the server decides when the beam is on, pulls nearby
 * non-kinematic rigidbodies toward a point below the craft and moves an IK target that clients
 * ease toward. Requests made through SetBeamOn go as an RPC to the server, which checks the
 * sender, applies SetBeamOn_Internal and relays the result to the other peers. While the beam is
 * on, the BeamUpdate coroutine finds the ground on each physics step and, on the server, gathers
 * and pushes bodies. Update meters energy in timeSinceBeamOn, forces the beam off when it is
 * spent, and drives the recharge sound and shader values. The vehicle's networkStart and
 * registerRPCs callbacks must run before any network path does anything.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerUFOBeam : MonoBehaviour
{
    /// <summary>
    /// Length of the downward ground ray; when nothing is hit, the ground point is placed this far
    /// along -up.
    /// </summary>
    [SerializeField]
    private float maxBeamDistance = 33.0f;

    /// <summary>
    /// IK target the beam mesh bends toward; the server slides it over held bodies and replicates
    /// its local position.
    /// </summary>
    [SerializeField]
    private Transform beamIKTransform = null;

    [SerializeField]
    private SkinnedMeshRenderer meshRenderer = null;

    /// <summary>
    /// Point the beam pulls toward; BeamUpdate keeps it DESIRED_POSITION_OFFSET above the animated
    /// ground point.
    /// </summary>
    [SerializeField]
    private Transform beamDesiredTransform = null;

    [SerializeField]
    private MeshRenderer chargeRenderer = null;

    [SerializeField]
    [EventRef()]
    private string outOfEnergySound = "event:/Vehicles/UFO_TractorBeam_OutOfEnergy";

    [SerializeField]
    [EventRef()]
    private string rechargeSound = "event:/Vehicles/UFO_TractorBeam_Recharge";

    /// <summary>
    /// Radius of the overlap sphere around the visual ground point that picks up new bodies.
    /// </summary>
    private const float BEAM_RADIUS = 4.0f;
    private const float BEAM_VISUAL_UPDATE_INTERVAL = 0.1f;

    /// <summary>
    /// Held bodies farther than this from beamDesiredTransform are dropped from the beam.
    /// </summary>
    private const float BEAM_OBJECT_DISTANCE_MAX = 40.0f;
    /// <summary>
    /// Seconds the beam end takes to travel between the craft and the ground after each toggle.
    /// </summary>
    private const float BEAM_VISUAL_TIME_TILL_FULLY_OUT = 0.2f;
    private const float DESIRED_POSITION_OFFSET = 2.0f;
    /// <summary>
    /// Seconds of use that empty the energy, and also the seconds needed to refill it from empty.
    /// </summary>
    private const float BEAM_MAX_TIME = 10.0f;


#region RPC
    /// <summary>
    /// Ids returned by RegisterRPC in RegisterRPCs, used by every SendRPC here.
    /// </summary>
    private byte RPC_CLIENT_SET_BEAM_ON;

    private byte RPC_SERVER_SET_BEAM_ON;

    private byte RPC_CLIENT_BEAM_VISUAL_UPDATE;
#endregion

    /// <summary>
    /// Cached yield instruction, reused on each coroutine iteration.
    /// </summary>
    private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

    /// <summary>
    /// Last ground point found by BeamUpdate; it is refreshed only while the beam is on.
    /// </summary>
    private Vector3 groundPosition;

    private PlayerVehicle playerVehicle;
    private HawkNetworkObject networkObject;
    /// <summary>
    /// Bodies currently held. Only the server adds to this list.
    /// </summary>
    private List<Rigidbody> beamedBodies = new List<Rigidbody>();

    private bool bBeamOn = false;
    /// <summary>
    /// Energy used, in seconds; Update clamps it to 0..BEAM_MAX_TIME, and the charge shown is 1
    /// minus this value over BEAM_MAX_TIME.
    /// </summary>
    private float timeSinceBeamOn = 0.0f;

    private Coroutine beamCoroutine = null;

    /// <summary>
    /// Rest position of the IK target, restored whenever nothing is held.
    /// </summary>
    private Vector3 ikDefaultPosition;

    private float visualUpdateTime;

    /// <summary>
    /// State replicated to clients; the server writes beamIKLocal into it and clients read it back
    /// in Update.
    /// </summary>
    private UFOBeamVisual visualBeam;

    private Rigidbody parentRigidbody;

#region Shader
    private static int Shader_YPosition = Shader.PropertyToID("_BeamYPosition");
    private static int Shader_ChargeProgress = Shader.PropertyToID("_Progress");

    /// <summary>
    /// Filled from Renderer.materials, which returns per-renderer instances, so the Y values set on
    /// them change only this renderer.
    /// </summary>
    private Material[] sharedMaterials;

    private Material chargeMaterial;
#endregion

    /// <summary>
    /// Time.time of the last toggle, which starts the beam end's BEAM_VISUAL_TIME_TILL_FULLY_OUT
    /// travel.
    /// </summary>
    private float visualGroundProgressTime;
    private Vector3 visualGroundPosition;

    private EventInstance rechargeInstance;

    private int groundMask;

    /// <summary>
    /// Fixed buffer for the overlap query; any overlaps beyond 150 in a step are not seen.
    /// </summary>
    private Collider[] overlapsBuffer = new Collider[150];

    void Awake()
    {
        this.playerVehicle = this.GetComponentInParent<PlayerVehicle>();
        if (this.playerVehicle)
        {
            this.playerVehicle.networkStart.AddCallback(this.NetworkStart);
            this.playerVehicle.registerRPCs.AddCallback(this.RegisterRPCs);

            this.playerVehicle.onVehicleEnabledChanged += this.OnVehicleEnabledChanged;
        }

        // The ground ray skips the Vehicle, DynamicObject and Ragdoll layers.
        this.groundMask = ~LayerMask.GetMask("Vehicle", "DynamicObject", "Ragdoll");

        if (this.beamIKTransform)
        {
            this.ikDefaultPosition = this.beamIKTransform.localPosition;
        }

        if (this.meshRenderer)
        {
            this.sharedMaterials = this.meshRenderer.materials;
        }

        for (int i = 0; i < this.sharedMaterials.Length; i++)
        {
            // Before any ground is known, the beam end is parked DESIRED_POSITION_OFFSET above the
            // object's local height.
            this.sharedMaterials[i].SetFloat(Shader_YPosition, this.transform.localPosition.y + DESIRED_POSITION_OFFSET);
        }

        this.chargeMaterial = this.chargeRenderer.material;

        // timeSinceBeamOn is still 0 here, so the charge starts full at 1.
        this.chargeMaterial.SetFloat(Shader_ChargeProgress, 1.0f - (this.timeSinceBeamOn / BEAM_MAX_TIME));
        // Starts in the off state locally, without an RPC, so no coroutine is running.
        this.SetBeamOn_Internal(false);
    }

    void OnDestroy()
    {
        // The recharge event is stopped at once and released so it does not keep playing after the
        // object is gone.
        if (this.rechargeInstance.isValid())
        {
            this.rechargeInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            this.rechargeInstance.release();
        }
    }

    private void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling the component stops Update, so the beam end is pulled to 0.4 units above the
        // craft to look retracted.
        this.enabled = bVehicleEnabled;

        if (!bVehicleEnabled)
        {
            this.SetBeamVisualGround(this.transform.position + Vector3.up * 0.4f);
        }

        // Only the server turns the beam off, through the usual RPC path.
        if (this.networkObject != null && this.networkObject.IsServer())
        {
            if (!bVehicleEnabled)
            {
                this.TurnOffBeam();
            }
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        this.RPC_CLIENT_SET_BEAM_ON = networkObject.RegisterRPC(this.ClientSetBeamOn);
        this.RPC_SERVER_SET_BEAM_ON = networkObject.RegisterRPC(this.ServerSetBeamOn);
        this.RPC_CLIENT_BEAM_VISUAL_UPDATE = networkObject.RegisterRPC(this.ClientBeamVisualUpdate);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Nothing runs until NetworkStart has stored networkObject.
    /// </summary>
    void Update()
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (this.networkObject.IsServer())
        {
            if (this.bBeamOn)
            {
                Bounds finalBounds = new Bounds();
                bool bRemoveBeamed = true;

                // The list is walked backwards so RemoveAt does not skip the next entry.
                for (int i = this.beamedBodies.Count - 1; i >= 0; i--)
                {
                    Rigidbody rigidbody = this.beamedBodies[i];
                    if (rigidbody && rigidbody.gameObject.activeInHierarchy)
                    {
                        bRemoveBeamed = false;
                        finalBounds.Encapsulate(rigidbody.position);
                    }
                    else
                    {
                        this.beamedBodies.RemoveAt(i);
                    }
                }

                if (bRemoveBeamed)
                {
                    this.beamIKTransform.localPosition = this.ikDefaultPosition;
                }
                else
                {
                    // The IK target goes to the nearest point of the held bodies' bounds to the
                    // pull point, at its current height, so it only slides sideways.
                    Vector3 desiredPosition = finalBounds.ClosestPoint(this.beamDesiredTransform.position);
                    desiredPosition.y = this.beamIKTransform.position.y;
                    this.beamIKTransform.position = desiredPosition;
                }
            }
            else
            {
                this.beamedBodies.Clear();
            }

            // Sent at most every 0.1 s and unreliably, so a lost packet is simply replaced by the
            // next one.
            if (Time.time - this.visualUpdateTime >= BEAM_VISUAL_UPDATE_INTERVAL)
            {
                this.visualUpdateTime = Time.time;
                this.visualBeam.beamIKLocal = this.beamIKTransform.localPosition;
                this.networkObject.SendRPCUnreliable(this.RPC_CLIENT_BEAM_VISUAL_UPDATE, RPCRecievers.Others, this.visualBeam.SerializeNonAlloc());
            }
        }
        else
        {
            // Clients ease toward the replicated IK position; at 60 fps the factor is about 0.0167
            // × 10 ≈ 0.17 of the remaining gap per frame.
            this.beamIKTransform.localPosition = Vector3.Lerp(this.beamIKTransform.localPosition, this.visualBeam.beamIKLocal,
                Time.deltaTime * BEAM_MAX_TIME);
        }

        // Energy is metered on every peer from the replicated bBeamOn, but only the server forces
        // the beam off, passing the out-of-energy sound flag.
        if (this.bBeamOn)
        {
            this.timeSinceBeamOn += Time.deltaTime;
            if (this.timeSinceBeamOn >= BEAM_MAX_TIME)
            {
                if (this.networkObject.IsServer())
                {
                    this.SetBeamOn(false, true);
                }
            }

            this.SetRechargeSound(false);
        }
        else
        {
            this.timeSinceBeamOn -= Time.deltaTime;

            if (this.timeSinceBeamOn <= 0.0f)
            {
                this.SetRechargeSound(false);
            }
            else
            {
                // Example: after 4 s of use, playTime is 10 − 4 = 6, so the recharge event starts
                // 6000 ms into its timeline. SetRechargeSound only starts an event when none
                // exists, so playTime matters only on the first frame.
                float playTime = BEAM_MAX_TIME - this.timeSinceBeamOn;
                this.SetRechargeSound(true, playTime);
            }
        }

        // alpha goes above 1 after 0.2 s, and Mathf.Lerp clamps it, so the end stays at its
        // target; at 0.1 s after turning on it sits halfway between yOut and yIn.
        float alpha = (Time.time - this.visualGroundProgressTime) / BEAM_VISUAL_TIME_TILL_FULLY_OUT;
        float yOut = this.transform.position.y + DESIRED_POSITION_OFFSET;
        // When the beam is off, groundPosition is no longer refreshed, so the end retracts from
        // the last ground point found.
        float yIn = this.groundPosition.y + 0.1f;

        float visualYPosition;
        if (this.bBeamOn)
        {
            visualYPosition = Mathf.Lerp(yOut, yIn, alpha);
        }
        else
        {
            visualYPosition = Mathf.Lerp(yIn, yOut, alpha);
        }

        this.visualGroundPosition = new Vector3(this.groundPosition.x, visualYPosition, this.groundPosition.z);
        this.SetBeamVisualGround(this.visualGroundPosition);

        // The clamp after both branches keeps the shader progress inside 0..1.
        this.timeSinceBeamOn = Mathf.Clamp(this.timeSinceBeamOn, 0.0f, BEAM_MAX_TIME);
        this.chargeMaterial.SetFloat(Shader_ChargeProgress, 1.0f - (this.timeSinceBeamOn / BEAM_MAX_TIME));
    }

    /// <summary>
    /// Loops once per physics step while bBeamOn is set; SetBeamOn_Internal also stops it directly.
    /// </summary>
    private System.Collections.IEnumerator BeamUpdate()
    {
        while (this.bBeamOn)
        {
            yield return fixedUpdate;

            if(Physics.Raycast(this.transform.position, -this.transform.up, out RaycastHit hit,
                this.maxBeamDistance, this.groundMask, QueryTriggerInteraction.Ignore))
            {
                this.groundPosition = hit.point;
            }
            else
            {
                this.groundPosition = this.transform.position - this.transform.up * this.maxBeamDistance;
            }

            // The pull point follows the animated visualGroundPosition set in Update rather than
            // the raw hit, so it moves with the extending beam.
            this.beamDesiredTransform.position = this.visualGroundPosition + Vector3.up * DESIRED_POSITION_OFFSET;
            // Bodies are pulled to the midpoint between the craft and the pull point.
            Vector3 desiredForcePos = Vector3.Lerp(this.transform.position, this.beamDesiredTransform.position, 0.5f);

            if (this.networkObject != null && this.networkObject.IsServer())
            {
                // A layer mask of int.MaxValue includes layers 0–30.
                int count = Physics.OverlapSphereNonAlloc(this.visualGroundPosition, BEAM_RADIUS, this.overlapsBuffer, int.MaxValue, QueryTriggerInteraction.Ignore);

                for (int i = 0; i < count; i++)
                {
                    Collider collider = this.overlapsBuffer[i];

                    PlayerVehicle vehicle = collider.GetComponentInParent<PlayerVehicle>();
                    if (vehicle)
                    {
                        vehicle.SetIsOptimized(false);
                    }

                    Rigidbody rigidbody = collider.GetComponentElseParent<Rigidbody>();
                    // A body is kept only if it is non-kinematic, is not the craft's own body and
                    // is not already held; Contains is a linear scan.
                    if (rigidbody && !rigidbody.isKinematic && rigidbody != this.parentRigidbody && !this.beamedBodies.Contains(rigidbody))
                    {
                        this.beamedBodies.Add(rigidbody);
                    }
                }

                // A held body stays held after it leaves the sphere, until it is destroyed or
                // moves more than BEAM_OBJECT_DISTANCE_MAX away.
                for (int i = this.beamedBodies.Count - 1; i >= 0; i--)
                {
                    Rigidbody rigidbody = this.beamedBodies[i];

                    if (rigidbody)
                    {
                        if (Vector3.Distance(rigidbody.position, this.beamDesiredTransform.position) < BEAM_OBJECT_DISTANCE_MAX)
                        {
                            var force = HawkMathUtils.ComputeForce(rigidbody, desiredForcePos);
                            rigidbody.AddForce(force);
                        }
                        else
                        {
                            this.beamedBodies.RemoveAt(i);
                        }
                    }
                    else
                    {
                        this.beamedBodies.RemoveAt(i);
                    }
                }
            }
        }
    }

    public void TurnOnBeam()
    {
        this.SetBeamOn(true);
    }

    public void TurnOffBeam()
    {
        this.SetBeamOn(false);
    }

    /// <summary>
    /// The rotation is set to identity for a moment so that InverseTransformPoint applies only
    /// position and scale, which gives a height difference that ignores tilt. Example: with the
    /// craft at y 20, scale 1 and the point at y 5, local y is −15 and the shader receives 15.
    /// </summary>
    private void SetBeamVisualGround(Vector3 position)
    {
        Quaternion rotation = this.transform.rotation;

        this.transform.rotation = Quaternion.identity;
        position = this.transform.InverseTransformPoint(position);
        this.transform.rotation = rotation;

        for (int i = 0; i < this.sharedMaterials.Length; i++)
        {
            this.sharedMaterials[i].SetFloat(Shader_YPosition, -position.y);
        }
    }

    /// <summary>
    /// This only sends a request to the server; nothing changes locally. It does nothing if the
    /// beam is already in that state or the network has not started.
    /// </summary>
    public void SetBeamOn(bool bBeamOn, bool bPlayOutOfEnergy = false)
    {
        if (this.bBeamOn == bBeamOn || this.networkObject == null)
        {
            return;
        }

        this.networkObject.SendRPC(this.RPC_SERVER_SET_BEAM_ON, RPCRecievers.Server, bBeamOn, bPlayOutOfEnergy);
    }

    /// <summary>
    /// Applies a toggle on each peer: it resets the travel timer, tells PlayerUFOSound and starts
    /// or stops BeamUpdate.
    /// </summary>
    private void SetBeamOn_Internal(bool bBeamOn, bool bPlayOutOfEnergy = false)
    {
        this.bBeamOn = bBeamOn;
        this.visualGroundProgressTime = Time.time;

        var ufoSound = this.GetComponentInParent<PlayerUFOSound>();
        if (ufoSound)
        {
            ufoSound.SetTractorBeamOn(bBeamOn);
        }

        if (bBeamOn)
        {
            // A coroutine starts only if none is running and beamDesiredTransform is assigned.
            if(this.beamCoroutine == null)
            {
                if (!this.parentRigidbody)
                {
                    // The craft's own rigidbody is looked up once and kept so the beam never grabs
                    // it.
                    this.parentRigidbody = this.gameObject.GetComponentElseParent<Rigidbody>();
                }

                if(this.beamDesiredTransform)
                {
                    this.beamCoroutine = this.StartCoroutine(this.BeamUpdate());
                }
            }
        }
        else
        {
            if (this.beamCoroutine != null)
            {
                this.StopCoroutine(this.beamCoroutine);
                this.beamCoroutine = null;
            }
        }

        if (bPlayOutOfEnergy)
        {
            RuntimeManager.PlayOneShotAttached(this.outOfEnergySound, this.gameObject);
        }
    }

    private void ClientBeamVisualUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Each update overwrites visualBeam entirely with the server's latest state.
        reader.ReadBytesAndSize().Deserialize(ref visualBeam);
    }

    private void ServerSetBeamOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsServer())
        {
            return;
        }

        bool bBeamOn = reader.ReadBoolean();
        bool bOutOfEnergy = reader.ReadBoolean();

        // While any energy is used, turn-on requests are refused, so the beam can restart only
        // after a full recharge; turn-off requests are always let through.
        if(this.timeSinceBeamOn > 0.0f)
        {
            if(bBeamOn)
            {
                return;
            }
        }

        if (this.playerVehicle)
        {
            PlayerController driver = this.playerVehicle.GetDriverPlayerController();
            if (driver)
            {
                // Accepted only from the owner of the driver's network object or from the host;
                // with no driver the request is ignored.
                if (driver.networkObject.GetOwner() == info.sender || info.sender.IsHost)
                {
                    this.SetBeamOn_Internal(bBeamOn, bOutOfEnergy);
                    this.networkObject.SendRPC(this.RPC_CLIENT_SET_BEAM_ON, true, RPCRecievers.Others,
                        bBeamOn, bOutOfEnergy);
                }
            }
        }
    }

    private void ClientSetBeamOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the change, so it ignores the relayed copy. The two
        // booleans are read in the order they were sent.
        if (this.networkObject.IsServer())
        {
            return;
        }

        this.SetBeamOn_Internal(reader.ReadBoolean(), reader.ReadBoolean());
    }

    /// <summary>
    /// Safe to call every frame: it creates an event only when none exists and stops one only when
    /// it is valid.
    /// </summary>
    private void SetRechargeSound(bool bPlaying, float playTime = 0.0f)
    {
        if (bPlaying)
        {
            if (!this.rechargeInstance.isValid())
            {
                this.rechargeInstance = RuntimeManager.CreateInstance(this.rechargeSound);
                RuntimeManager.AttachInstanceToGameObject(this.rechargeInstance, this.transform, this.GetComponent<Rigidbody>());

                this.rechargeInstance.setTimelinePosition((int)(playTime * 1000.0f));
                this.rechargeInstance.start();
            }
        }
        else
        {
            if (this.rechargeInstance.isValid())
            {
                this.rechargeInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                this.rechargeInstance.release();
                // Clearing the handle makes isValid false, so the next recharge creates a new
                // instance.
                this.rechargeInstance.clearHandle();
            }
        }
    }

    public bool IsGrabbingSomething()
    {
        // Only the server fills beamedBodies, so on other peers this returns false.
        return this.beamedBodies.Count > 0;
    }

    public bool IsBeamOn()
    {
        return this.bBeamOn;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawSphere(this.visualGroundPosition, BEAM_RADIUS);
    }
}
