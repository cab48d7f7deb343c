/*
 * A networked physics prop that plays impact sounds that depend on the surface hit, tracks the
 * player hands holding it, reacts to water and handles destruction driven by the server. Awake
 * caches the rigidbody and puts it to sleep for scene objects. NetworkStart then hands
 * PerFrameStart to PerFrameManager, which sets the layer, resolves the FMOD surface parameter and
 * sets bAwake; until bAwake is set, impact sounds are dropped. Hard collisions pick a surface and
 * call PlayImpactOneShot, which plays locally and, on the server, relays the surface to all
 * receivers. Entering deep water can start a server-side countdown to destruction, and leaving the
 * water cancels it.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using PELLANOR.DWP2.WaterObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(WorldDynamicObject))]
public class DynamicObject : HawkNetworkBehaviour, IWaterInteract, IExplode, IModExplode, IGrabInteract, IModGrabbable, IDestoryGameObject, IEasyPlayerGrab, IModEasyPlayerGrab
{
    /// <summary>
    /// Returned by GetEasyGrabTransform; when unset, the first call stores this object's own
    /// transform here and keeps it.
    /// </summary>
    [SerializeField] private Transform overrideEasyGrabTransform;
    [SerializeField] private bool bEasyGrabEnabled = true;
    [EventRef][SerializeField] private string impactSoundEvent = "event:/Impacts/Impacts_Generic";
    [SerializeField] private bool bImpactSoundEnabled = true;
    /// <summary>
    /// FMOD parameter id for "ImpactSurface", resolved once in PerFrameStart. If the event
    /// description is invalid, it keeps its default value, and a later SetImpactSound does not
    /// resolve it again.
    /// </summary>
    private PARAMETER_ID impactSoundEvent_ImpactSurface;
    
    /// <summary>
    /// Set only at the end of PerFrameStart; PlayImpactOneShot_Internal ignores every request
    /// before then, including RPCs that arrive early.
    /// </summary>
    private bool bAwake = false;
    /// <summary>
    /// Hand joints in the order they grabbed; GetFirstGrabber reads index 0.
    /// </summary>
    private List<RagdollHandJoint> grabbers = new ();
    private bool bIsGrabbable = true;
    private Rigidbody rigidbody;
    /// <summary>
    /// Time.time of the last accepted collision, used to space impact sounds out.
    /// </summary>
    private float impactTime = 0f;
    /// <summary>
    /// Non-null while inside a water mask; OnEnteredWater then skips both the destruction countdown
    /// and the splash.
    /// </summary>
    private WaterMask waterMask;
    private PlayerController lastGrabber;
    protected WorldDynamicObject worldDynamicObject;
    private bool bOverrideDestoryInWater = false;
    /// <summary>
    /// Filled on the first SetWaterObjectsEnabled call; null means not yet looked up, and an empty
    /// array means none were found.
    /// </summary>
    private WaterObject[] waterObjects;
    /// <summary>
    /// Non-null while the countdown runs, which blocks a second one and lets OnExitedWater stop it.
    /// </summary>
    private Coroutine inWaterDestroyCoroutine;
    
    /// <summary>
    /// Static, so it is shared by all instances; a value of zero means the layer has not been
    /// looked up yet.
    /// </summary>
    private static LayerMask DynamicObjectLayer;
    /// <summary>
    /// Compared with the magnitude of collision.relativeVelocity.
    /// </summary>
    private const float MinForceForImpact = 6.0f;
    /// <summary>
    /// In seconds of Time.time.
    /// </summary>
    private const float MinImpactTimeInterval = .3F;


    /// <summary>
    /// Invoked on each receiver of the destroy RPC, after the GameObject has been deactivated.
    /// </summary>
    public Action<DynamicObject> onDynamicObjectDestroyed;
    
    private byte RPC_CLIENT_PLAY_IMPACT_ONE_SHOT;
    private byte RPC_CLIENT_ON_OBJECT_DESTROYED;

    private void PerFrameStart()
    {
        // Unity's null check; this skips setup if the component was destroyed before this call
        // ran.
        if (this)
        {
            worldDynamicObject = GetComponent<WorldDynamicObject>();
            
            if (DynamicObjectLayer == 0)
            {
                DynamicObjectLayer = LayerMask.NameToLayer("DynamicObject");
            }
            gameObject.layer = DynamicObjectLayer;

            // Resolves the surface parameter only when sound is enabled and an event path is set.
            if (bImpactSoundEnabled && impactSoundEvent != null && impactSoundEvent.Length > 0)
            {
                EventDescription eventDescription = RuntimeManager.GetEventDescription(impactSoundEvent);
                if (eventDescription.isValid())
                {
                    eventDescription.getParameterDescriptionByName("ImpactSurface", out PARAMETER_DESCRIPTION parameterDescription);
                    impactSoundEvent_ImpactSurface = parameterDescription.id;
                }
            }
            
            bAwake = true;
        }
    }
    
    public void ForceUngrabAll()
    {
        // Iterates from the end so the loop stays valid even if ungrabbing removes entries from
        // grabbers.
        for (int i = grabbers.Count - 1; i >= 0; i--)
        {
            var grabber = grabbers[i];
            if (grabber)
            {
                grabber.ForceUngrab();
            }
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    /// <summary>
    /// Unity calls this when the component is added in the editor; it makes sure a
    /// HawkTransformSync exists.
    /// </summary>
    private void Reset()
    {
        if (!GetComponent<HawkTransformSync>())
        {
            gameObject.AddComponent<HawkTransformSync>();
        }
    }

    protected override void Awake()
    {
        base.Awake();
        
        rigidbody = GetComponentInChildren<Rigidbody>();
        // Objects for which IsSceneObject is true start asleep, so they don't move until something
        // disturbs them.
        if (IsSceneObject())
        {
            rigidbody.Sleep();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // PerFrameStart runs through PerFrameManager.Run rather than directly; bAwake stays false
        // until it does.
        PerFrameManager.Run(PerFrameStart);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_IMPACT_ONE_SHOT = networkObject.RegisterRPC(ClientPlayImpactOneShot);
        RPC_CLIENT_ON_OBJECT_DESTROYED = networkObject.RegisterRPC(ClientOnObjectDestroyed);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public void DestroyGameObject()
    {
        // Only the server destroys; on clients, or without a network object, this does nothing.
        if (networkObject == null) return;

        if (!networkObject.IsServer()) return;
        
        // Every receiver deactivates the object and runs its DynamicObjectDestroy handlers before
        // the network object is destroyed.
        networkObject.SendRPC(RPC_CLIENT_ON_OBJECT_DESTROYED, RPCRecievers.All);
                
        networkObject.Destroy(2f);
    }
    
    /// <summary>
    /// Plays on this peer first, then the server relays the surface as a byte so clients play it
    /// too. A client calling this hears the sound only locally.
    /// </summary>
    public void PlayImpactOneShot(WobblySurface surface)
    {
        if (!bImpactSoundEnabled) return;
        
        if (surface == WobblySurface.None) return;
        
        PlayImpactOneShot_Internal(surface);
        
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT_ONE_SHOT, RPCRecievers.All, (byte) surface);
        }
    }
    
    private void PlayImpactOneShot_Internal(WobblySurface surface)
    {
        if (!bAwake) return;

        if (!bImpactSoundEnabled || !worldDynamicObject) return;
        
        if (impactSoundEvent != null && impactSoundEvent.Length > 0)
        {
            // A new FMOD instance is made for each impact; releasing it right after start lets
            // FMOD free it once playback ends.
            EventInstance instance = RuntimeManager.CreateInstance(impactSoundEvent);
            instance.setParameterByID(impactSoundEvent_ImpactSurface, (byte) surface);
            RuntimeManager.AttachInstanceToGameObject(instance, worldDynamicObject.GetWorldTransform());
            instance.start();
            instance.release();
        }
    }
    
    public void SimulatePlatformPhysics(Platform platform, Vector3 velocity, float velocitySqrMag)
    {
        if (rigidbody)
        {
            // Takes the platform velocity only when it is at least as fast as the body. For
            // example, a platform with squared speed 4 against a body moving at 3 (squared 9)
            // leaves the body's velocity as it is.
            if (velocitySqrMag >= rigidbody.velocity.sqrMagnitude)
            {
                rigidbody.velocity = velocity;
            }
        }
    }

    public void Explode(ExplodeData data)
    {
        data.ApplyForce(rigidbody);
    }

    public void OnExternalCollisionEnter(Collision collision)
    {
        OnCollisionEnter(collision);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // For example, a relative speed of 7 that comes 0.5 s after the last impact is accepted,
        // while the same hit 0.2 s later is ignored.
        if (collision.relativeVelocity.magnitude >= MinForceForImpact && Time.time - impactTime >= MinImpactTimeInterval)
        {
            // The cooldown starts even when no surface can be resolved for this collision.
            impactTime = Time.time;
            if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface surface))
            {
                PlayImpactOneShot(surface);
            }
        }
    }

    public void OnEnteredWater(Water water, Collider collider)
    {
        // Runs even inside a water mask or without a worldDynamicObject.
        SetWaterObjectsEnabled(true);

        if (!waterMask && worldDynamicObject)
        {
            bool bHasWaterObjects = waterObjects != null && waterObjects.Length > 0;
            if (!bOverrideDestoryInWater)
            {
                // The countdown starts only on the server, for objects with no WaterObjects, in
                // deep water, and when no countdown is already running.
                if (networkObject != null && networkObject.IsServer() && !bHasWaterObjects && water && water.IsDeep() && inWaterDestroyCoroutine == null)
                {
                    inWaterDestroyCoroutine = StartCoroutine(DestroyDynamicObjectInWaterEnumerator());
                }
            }
            
            // A DynamicObjectDisableWaterSplash on the same GameObject suppresses the splash; the
            // object's current speed sets its strength.
            if (rigidbody && !GetComponent<DynamicObjectDisableWaterSplash>())
            {
                Transform worldTransform = worldDynamicObject.GetWorldTransform();
                if (worldTransform)
                {
                    water.PlaySplash(worldTransform.position, rigidbody.velocity.magnitude);
                }
            }
        }
    }

    public void OnExitedWater(Water water, Collider collider)
    {
        SetWaterObjectsEnabled(false);

        if (inWaterDestroyCoroutine != null)
        {
            StopCoroutine(inWaterDestroyCoroutine);
            inWaterDestroyCoroutine = null;
        }
    }

    /// <summary>
    /// Runs only on the server; it waits 4 seconds of Time.time, one frame at a time, then destroys
    /// and hides the object.
    /// </summary>
    private IEnumerator DestroyDynamicObjectInWaterEnumerator()
    {
        float time = Time.time;
        float duration = 4;
        while (Time.time - time < duration)
        {
            yield return null;
        }
        
        networkObject.Destroy(2f);
        VanishComponent.SetVisible(gameObject, false);
    }

    public void OnEnteredWaterMask(WaterMask waterMask, Collider collider)
    {
        this.waterMask = waterMask;
    }

    public void OnExitedWaterMask(WaterMask waterMask, Collider collider)
    {
        // Clears the mask no matter which mask was exited.
        this.waterMask = null;
    }
    
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbers.Add(handJoint);
        SetLastGrabber(character.GetPlayerController());
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbers.Remove(handJoint);
        SetLastGrabber(character.GetPlayerController());

        if (rigidbody)
        {
            // Wakes the body so a sleeping object reacts to physics again once it is let go.
            rigidbody.WakeUp();
        }
    }
    
    private void ClientOnObjectDestroyed(HawkNetReader reader, HawkRPCInfo info)
    {
        gameObject.SetActive(false);

        onDynamicObjectDestroyed?.Invoke(this);

        // Passing true includes inactive children, which is needed because the object was
        // deactivated just above.
        DynamicObjectDestroy[] dynamicObjectDestroys = GetComponentsInChildren<DynamicObjectDestroy>(true);
        for (int i = 0; i < dynamicObjectDestroys.Length; i++)
        {
            dynamicObjectDestroys[i].OnDynamicObjectDestroy(this);
        }
    }
    
    private void ClientPlayImpactOneShot(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the byte written by PlayImpactOneShot.
        WobblySurface surface = (WobblySurface) reader.ReadByte();

        PlayImpactOneShot_Internal(surface);
    }

    public Transform GetEasyGrabTransform()
    {
        if (!overrideEasyGrabTransform)
        {
            overrideEasyGrabTransform = transform;
        }

        return overrideEasyGrabTransform;
    }

    private void SetWaterObjectsEnabled(bool bEnabled)
    {
        // Looked up only once, so WaterObjects added later are not included.
        if (waterObjects == null)
        {
            waterObjects = GetComponentsInChildren<WaterObject>();
        }
        for (int i = 0; i < waterObjects.Length; i++)
        {
            waterObjects[i].enabled = bEnabled;
        }
    }
    
    public void SetOverrideDestroyInWater(bool bOverrideDestoryInWater)
    {
        this.bOverrideDestoryInWater = bOverrideDestoryInWater;
    }

    public void SetImpactSound(string sound)
    {
        impactSoundEvent = sound;
    }
    
    public bool IsGrabbable()
    {
        return bIsGrabbable;
    }

    public PlayerController GetLastGrabber()
    {
        return lastGrabber;
    }

    public PlayerController GetFirstGrabber()
    {
        // Returns the controller of the earliest grabber still in the list, or null when there are
        // none or it was destroyed.
        if (grabbers.Count > 0)
        {
            RagdollHandJoint grabber = grabbers[0];
            if (grabber)
            {
                PlayerCharacter playerCharacter = grabber.GetPlayerCharacter();
                if (playerCharacter)
                {
                    return playerCharacter.GetPlayerController();
                }
            }
        }
        return null;
    }

    private bool bOptimized = false;
    public void SetOptimized(bool bOptimized)
    {
        if (this.bOptimized == bOptimized)
        {
            return;
        }
        
        if (!rigidbody)
        {
            return;
        }

        // The body becomes kinematic only when it is nearly at rest. For example, speed 0.1 with
        // angular speed 0.5 keeps it dynamic and leaves bOptimized false, so a later call can try
        // again.
        if (bOptimized)
        {
            if (rigidbody.velocity.magnitude < 0.2f && rigidbody.angularVelocity.magnitude < 0.2f)
            {
                rigidbody.isKinematic = true;
            }
            else
            {
                return;
            }
        }
        else
        {
            rigidbody.isKinematic = false;
        }

        this.bOptimized = bOptimized;
    }

    public void SetLastGrabber(PlayerController playerController)
    {
        lastGrabber = playerController;
    }

    public void SetIsGrabbable(bool bIsGrabbable)
    {
        this.bIsGrabbable = bIsGrabbable;
    }

    public List<RagdollHandJoint> GetGrabbers()
    {
        // Returns the live list, so changes made by the caller affect grab tracking.
        return grabbers;
    }

    public bool HasGrabbers()
    {
        return grabbers.Count > 0;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public bool IsEasyGrabEnabled()
    {
        return bEasyGrabEnabled;
    }
}
