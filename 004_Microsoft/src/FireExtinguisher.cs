/*
 * Grabbable fire extinguisher that, while held, pushes itself with a constant thrust on the server
 * and burns a fixed fuel budget until it explodes and is destroyed. Grabbing runs a one-time lazy
 * setup, switches a joint drive on toward the rotation captured at setup, and enables the
 * component so FixedUpdate runs; releasing the last hand disables it again. Spray particles start
 * and stop locally, and the server mirrors that on/off state to the other peers through an RPC.
 * When the object is swapped for a replacement, its remaining fuel is copied onto the
 * replacement's component.
 */
using System.Collections.Generic;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(Rigidbody))]
public class FireExtinguisher : MonoBehaviour, IGrabInteract, IModGrabbable
{
    #region RPCS

    /// <summary>
    /// Ids assigned in RegisterRPCs and used by the matching SendRPC calls below.
    /// </summary>
    private byte RPC_CLIENT_SET_EXTINGUISHER;
    private byte RPC_CLIENT_DESTROY_PARTICLE;

    #endregion

    [SerializeField]
    private BaseParticle ps_Extinguisher;

    [SerializeField]
    private Transform centerOfMass;

    [SerializeField]
    private ExplosionParticle explosion;

    [SerializeField]
    private float extinguisherForce = 400.0f;

    [SerializeField]
    private float fuelTime = 15.0f;

    private DynamicObject dynamicObject;
    private HawkNetworkObject networkObject;
    private Rigidbody rigidbody;
    private ConfigurableJoint configurableJoint;

    private WorldDynamicObject worldDynamicObject;

    private JointDrive activeDrive;
    private JointDrive nonActiveDrive;

    private List<RagdollHandJoint> currentGrabbers = new List<RagdollHandJoint>();

    /// <summary>
    /// Seconds of thrust remaining; set to fuelTime in Setup and copied to a replacement in
    /// OnReplacement.
    /// </summary>
    private float fuelLeft;
    private bool bDestroy;
    private bool bSetup;
    private bool bPlayingParticle;

    #region Init
    
    private void Awake()
    {
        dynamicObject = this.GetComponent<DynamicObject>();
        dynamicObject.networkStart.AddCallback(NetworkStart);
        dynamicObject.registerRPCs.AddCallback(this.RegisterRPCs);
        // Starts disabled, so FixedUpdate applies no thrust and burns no fuel until a hand grabs
        // it.
        this.enabled = false;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_EXTINGUISHER = networkObject.RegisterRPC(ClientSetExtinguisher);
        RPC_CLIENT_DESTROY_PARTICLE = networkObject.RegisterRPC(ClientDestroyParticle);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    
    private void Setup()
    {
        // Setup runs lazily on the first grab; this guard keeps later grabs from resetting fuel or
        // subscribing onReplacement a second time.
        if (this.bSetup)
            return;

        this.bSetup = true;

        configurableJoint = this.GetComponent<ConfigurableJoint>();

        fuelLeft = fuelTime;

        rigidbody = this.GetComponent<Rigidbody>();

        if (rigidbody && centerOfMass)
        {
            rigidbody.centerOfMass = centerOfMass.localPosition;
        }

        worldDynamicObject = this.GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        // The joint's target is the world rotation at setup time. nonActiveDrive is a default
        // JointDrive with zero spring and damper, so the joint does not pull while nobody holds
        // it, and activeDrive springs back toward that rotation once grabbed.
        if (configurableJoint != null)
        {
            configurableJoint.axis = Vector3.up;
            configurableJoint.secondaryAxis = Vector3.forward;
            configurableJoint.rotationDriveMode = RotationDriveMode.Slerp;

            activeDrive = new JointDrive();
            activeDrive.maximumForce = float.PositiveInfinity;
            activeDrive.positionSpring = 1000.0f;
            activeDrive.positionDamper = 10.0f;

            nonActiveDrive = new JointDrive();

            configurableJoint.slerpDrive = nonActiveDrive;

            configurableJoint.configuredInWorldSpace = true;

            configurableJoint.SetTargetRotation(Quaternion.identity, this.transform.rotation);
        }
    }
    #endregion

    private void FixedUpdate()
    {
        // networkObject is only set in NetworkStart; before that nothing runs.
        if (networkObject == null)
            return;

        if (networkObject.IsServer())
        {
            // Thrust scales with how upright the extinguisher is and never drops below half.
            // Upright gives dot 1 and the full 400; lying flat gives 0, clamped to 0.5, and 200;
            // upside down also gives 200.
            float dot = Mathf.Clamp(Vector3.Dot(Vector3.up, this.transform.up), 0.5f, 1.0f);
            rigidbody.AddForceAtPosition(centerOfMass.up * dot * extinguisherForce, centerOfMass.position);

            // Unity calls FixedUpdate only while the component is enabled, so fuel burns only
            // while grabbed. With the default 15 s and a 0.02 s fixed step that is 750 steps of
            // thrust.
            fuelLeft -= Time.fixedDeltaTime;

            if (fuelLeft <= 0.0f)
            {
                if (!bDestroy)
                {
                    // bDestroy and the huge fuelLeft keep this branch from sending the RPC or
                    // scheduling the destroy again during the second before the object goes away.
                    bDestroy = true;
                    fuelLeft = float.MaxValue;
                    networkObject.SendRPC(RPC_CLIENT_DESTROY_PARTICLE, true, RPCRecievers.All);
                    networkObject.Destroy(1.0f);
                }
            }
        }
    }

    private void DestoryParticle()
    {
        // A hidden object has already exploded, so a repeated RPC does not play the explosion
        // twice.
        if (!this.gameObject.activeSelf)
            return;

        explosion.PlayAndDestroy();
        this.gameObject.SetActive(false);
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            FireExtinguisher otherExtinguisher = networkBehaviour.GetComponent<FireExtinguisher>();
            if (otherExtinguisher)
            {
                // Copies the remaining fuel onto the replacement's own FireExtinguisher component.
                otherExtinguisher.fuelLeft = fuelLeft;
            }
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        Setup();

        currentGrabbers.Add(handJoint);

        // Only the first hand switches the joint to the stiff drive; any extra hands are just
        // added to the list.
        if (currentGrabbers.Count == 1 && configurableJoint)
        {
            configurableJoint.slerpDrive = activeDrive;
        }

        // An original world object is replaced on its first grab. OnReplacement, subscribed in
        // Setup, is the handler that passes the fuel on.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
        }

        this.enabled = true;
        PlayExtinguisher();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        currentGrabbers.Remove(handJoint);

        if (currentGrabbers.Count == 0 && configurableJoint)
        {
            configurableJoint.slerpDrive = nonActiveDrive;
        }

        // The component, and with it the thrust, stays enabled as long as at least one hand
        // remains.
        this.enabled = currentGrabbers.Count > 0;

        if (!this.enabled)
        {
            StopExtinguisher();
        }
    }

    private void PlayExtinguisher()
    {
        // bPlayingParticle makes play and stop idempotent, so repeated grabs or RPCs do not
        // restart the effect.
        if (bPlayingParticle)
            return;

        bPlayingParticle = true;  

        if (ps_Extinguisher)
        {
            ps_Extinguisher.Play();
        }

        // Clients also reach this method through ClientSetExtinguisher, but only the server
        // relays, so the RPC does not bounce back.
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetExtinguisher(true);
        }
    }
    
    private void StopExtinguisher()
    {
        if (!bPlayingParticle)
            return;

        bPlayingParticle = false;

        if (ps_Extinguisher)
        {
            ps_Extinguisher.Stop();
        }

        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetExtinguisher(false);
        }
    }

    private void ServerSetExtinguisher(bool bIsOn)
    {
        if (!networkObject.IsServer())
            return;

        // Others leaves out the server, which has already played or stopped its own effect.
        networkObject.SendRPC(RPC_CLIENT_SET_EXTINGUISHER, true, RPCRecievers.Others, bIsOn);
    }

    #region RPCS

    private void ClientDestroyParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        DestoryParticle();
    }

    private void ClientSetExtinguisher(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            PlayExtinguisher();
        }
        else
        {
            StopExtinguisher();
        }
    }
  
    #endregion

    public bool IsGrabbable()
    {
        return true;
    }
}
