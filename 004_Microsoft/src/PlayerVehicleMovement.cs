/*
 * Base physics component for player vehicles on server and clients. While the vehicle is enabled,
 * two coroutines record the last position, rotation and velocity so ApplyPreviousVelocity can
 * restore them: the server reads them from the Rigidbody each physics step, and clients read them
 * from the transform at the end of each frame. Water and water-mask triggers decide whether the
 * vehicle counts as in water, and a per-frame loop evacuates and destroys it after it stays deep
 * too long. Movement locks are counted by handle, pin the body with a FixedJoint to a kinematic
 * child and reach every peer through an RPC; the optimization callbacks use the same lock.
 */
using HawkNetworking;
using ModWobblyLife;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[DisallowMultipleComponent]
public abstract class PlayerVehicleMovement : HawkNetworkSubBehaviour, IVehicleMovement, IWaterInteract, IExplode, IModExplode
{
    public delegate void OnMovementLocked(PlayerVehicle playerVehicle, bool bMovementLocked);
    public delegate void OnVehicleCollisionEnter(Collision collision);

    /// <summary>
    /// One yield instruction reused by every instance's end-of-frame loop.
    /// </summary>
    private static WaitForEndOfFrame EndOfFrame = new WaitForEndOfFrame();

    /// <summary>
    /// Seconds a vehicle may stay at or below DestoryDeepWater depth before it is destroyed.
    /// </summary>
    protected const float DestroyDeepWaterTime = 2.0f;
    /// <summary>
    /// Depth below the water's transform y at which the destroy timer starts.
    /// </summary>
    protected const float DestoryDeepWater = 3.0f;
    /// <summary>
    /// Minimum seconds between accepted Boost calls.
    /// </summary>
    protected const float BoostInterval = 1.0f;

    private byte RPC_CLIENT_SET_MOVEMENT_LOCKED;

    public Action<Water> onEnteredWater;
    public Action<Water> onExitedWater;
    public OnMovementLocked onMovementLockedChanged;
    public OnVehicleCollisionEnter onCollisionEnter;

    /// <summary>
    /// Snapshot restored by ApplyPreviousVelocity; bSetPreviousData stays false until the first
    /// snapshot, so nothing is restored before then.
    /// </summary>
    protected Vector3 previousVelocity;
    protected Vector3 previousAngularVelocity;
    protected Vector3 previousPosition;
    protected Quaternion previousRotation;

    bool bSetPreviousData = false;

    protected Rigidbody rigidbody;
    protected PlayerVehicle playerVehicle;

    protected Water water;
    /// <summary>
    /// Water transform y minus vehicle y, so a positive value means below that level; set to 0 on
    /// leaving water.
    /// </summary>
    protected float deepInWater;
    protected float timeInDeepDestroyWater;

    protected bool bDeepDestroyTick = false;

    protected bool bIsDestroyed = false;

    protected float lastBoost = 0.0f;

    Coroutine fixedUpdateCoroutine;
    Coroutine updateCoroutine;
    Coroutine waterUpdateCoroutine;

    bool bMovementLocked;
    GameObject lockMovementGameObject;

    /// <summary>
    /// Masks the vehicle is inside; while any is present the vehicle does not count as in water,
    /// even if water is set.
    /// </summary>
    List<WaterMask> waterMasks = new List<WaterMask>();
    /// <summary>
    /// Each lock request adds its handle, and movement stays locked until the list is empty again.
    /// </summary>
    List<object> lockMovementHandles = new List<object>();

    bool bAwakeSetup = false;
    float timeSinceOptimizedIsReady = 0.0f;
    bool bLastFrameWasReadyOptimized = false;

    bool bOptimizedLock = false;

    /// <summary>
    /// Guarded so it runs once, whichever of Awake or NetworkStart comes first; the body is put to
    /// sleep here and woken in NetworkStart unless it is a scene network object.
    /// </summary>
    void AwakeSetup()
    {
        if(bAwakeSetup)
        {
            return;
        }

        bAwakeSetup = true;

        if (!playerVehicle)
        {
            playerVehicle = GetComponent<PlayerVehicle>();
        }

        if (!rigidbody)
        {
            rigidbody = GetComponent<Rigidbody>();
            rigidbody.Sleep();
        }

        OnAwakeSetup();
    }
    protected virtual void OnAwakeSetup()
    {

    }

    protected virtual void Awake()
    {
        AwakeSetup();
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        AwakeSetup();

        playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        // Called once with the current state, so the coroutines start even if the event never
        // fires.
        OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());

        if (!networkObject.IsSceneNetworkObject())
        {
            rigidbody.WakeUp();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MOVEMENT_LOCKED = networkObject.RegisterRPC(ClientSetMovementLocked, RPCValidateMask.Server);
    }

    protected virtual void Start()
    {

    }
    protected virtual void OnEnable()
    {

    }
    /// <summary>
    /// Leaves every mask and the water it is in and forgets them, so a re-enabled vehicle starts
    /// outside water until the triggers report again.
    /// </summary>
    protected virtual void OnDisable()
    {
        for (int i = 0; i < waterMasks.Count; i++)
        {
            if (waterMasks[i])
            {
                waterMasks[i].RemoveFromMask(this);
            }
        }

        if (water)
        {
            water.RemoveFromWater(this);
        }

        waterMasks.Clear();
        water = null;
    }

    IEnumerator FixedUpdate_Enumerator()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return fixedUpdate;
            FixedUpdate_Special();
        }
    }
    IEnumerator Update_Enumerator()
    {
        while (true)
        {
            yield return EndOfFrame;
            Update_Special();
        }
    }

    /// <summary>
    /// On clients, velocity is estimated from how far the transform moved during the frame: 0.5
    /// units in a 0.02 s frame gives 25 units per second. Angular velocity is not sampled here.
    /// </summary>
    protected virtual void Update_Special()
    {
        if (!networkObject.IsServer())
        {
            previousVelocity = (transform.position - previousPosition) / Time.deltaTime;
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            bSetPreviousData = true;
        }
    }
    /// <summary>
    /// On the server the snapshot comes straight from the Rigidbody after each physics step.
    /// </summary>
    protected virtual void FixedUpdate_Special()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            previousVelocity = rigidbody.velocity;
            previousAngularVelocity = rigidbody.angularVelocity;
            previousPosition = rigidbody.position;
            previousRotation = rigidbody.rotation;

            bSetPreviousData = true;
        }
    }

    protected virtual void OnDestroy()
    {
        bIsDestroyed = true;

        if (lockMovementHandles != null)
        {
            lockMovementHandles.Clear();
        }
    }

    /// <summary>
    /// Restores the snapshot only if one was taken and the vehicle is enabled. Position is set both
    /// through MovePosition and MoveRotation and directly on the transform, so it takes effect at
    /// once as well as in the physics step.
    /// </summary>
    public void ApplyPreviousVelocity()
    {
        if (bSetPreviousData && rigidbody && playerVehicle && playerVehicle.IsVehicleEnabled())
        {
            rigidbody.velocity = previousVelocity;
            rigidbody.angularVelocity = previousAngularVelocity;

            rigidbody.MovePosition(previousPosition);
            rigidbody.MoveRotation(previousRotation);
            rigidbody.transform.SetPositionAndRotation(previousPosition, previousRotation);
        }
    }
    /// <summary>
    /// Pushes the body straight away from the explosion point regardless of mass: a force of 500
    /// becomes a velocity change of 5 units per second.
    /// </summary>
    public virtual void Explode(ExplodeData data)
    {
        if (rigidbody)
        {
            rigidbody.AddForce((rigidbody.position - data.position).normalized * data.force * 0.01f, ForceMode.VelocityChange);
        }
    }

    protected virtual void OnCollisionEnter(Collision collision)
    {
        onCollisionEnter?.Invoke(collision);
    }

    /// <summary>
    /// On enable, previousPosition is reset so the first client velocity estimate starts from the
    /// current spot. Running loops are stopped before restarting so none runs twice, and they start
    /// only if the object is active in the hierarchy. On disable, the loops stop and the stored
    /// velocity is zeroed.
    /// </summary>
    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        if (bVehicleEnabled)
        {
            previousPosition = transform.position;

            if (fixedUpdateCoroutine != null)
            {
                StopCoroutine(fixedUpdateCoroutine);
                fixedUpdateCoroutine = null;
            }

            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }

            if (updateCoroutine == null && gameObject.activeInHierarchy)
            {
                updateCoroutine = StartCoroutine(Update_Enumerator());
            }

            if (fixedUpdateCoroutine == null && gameObject.activeInHierarchy)
            {
                fixedUpdateCoroutine = StartCoroutine(FixedUpdate_Enumerator());
            }
        }
        else
        {
            previousVelocity = Vector3.zero;

            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }

            if (fixedUpdateCoroutine != null)
            {
                StopCoroutine(fixedUpdateCoroutine);
                fixedUpdateCoroutine = null;
            }
        }
    }

    public bool IsLockedMovement()
    {
        return bMovementLocked;
    }

    public Vector3 GetPreviousVelocity()
    {
        return previousVelocity;
    }
    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// Water counts only when no mask is active; entering a mask makes this false even though water
    /// stays set.
    /// </summary>
    public bool IsInWater()
    {
        return water != null && waterMasks.Count == 0;
    }
    public float GetDeepInWater()
    {
        return deepInWater;
    }

    public virtual bool ShouldDestroyWhenUnderWaterTooLong()
    {
        return true;
    }

    /// <summary>
    /// Limited to one accepted call per second across all callers; a boost 0.4 s after the last one
    /// is dropped and lastBoost is left unchanged.
    /// </summary>
    public void Boost(Vector3 boost)
    {
        if(Time.time - lastBoost < BoostInterval)
        {
            return;
        }

        lastBoost = Time.time;

        if (rigidbody)
        {
            rigidbody.AddForce(boost, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Only the first lock (list grows to 1) and the last unlock (list shrinks to 0) change state;
    /// other calls just adjust the count. A handle added twice needs two unlocks, and an unlock
    /// with an empty list repeats the unlock steps.
    /// </summary>
    public void ServerSetLockMovement(object handle, bool bLocked)
    {
        if (bLocked)
        {
            lockMovementHandles.Add(handle);

            if (lockMovementHandles.Count != 1)
            {
                return;
            }
        }
        else
        {
            lockMovementHandles.Remove(handle);

            if (lockMovementHandles.Count != 0)
            {
                return;
            }
        }

        if (bLocked)
        {
            // Locking adds a child object holding a kinematic Rigidbody and a FixedJoint connected
            // to the vehicle's body, which holds the body fixed relative to that child.
            if (!lockMovementGameObject)
            {
                lockMovementGameObject = new GameObject("Movement Lock");
                lockMovementGameObject.transform.parent = transform;
                lockMovementGameObject.transform.localPosition = Vector3.zero;
                lockMovementGameObject.transform.localRotation = Quaternion.identity;

                Rigidbody lockRigidbody = lockMovementGameObject.gameObject.AddComponent<Rigidbody>();
                if (lockRigidbody)
                {
                    lockRigidbody.isKinematic = true;
                }

                FixedJoint fixedJoint = lockMovementGameObject.gameObject.AddComponent<FixedJoint>();
                if (fixedJoint)
                {
                    fixedJoint.connectedBody = rigidbody;
                }
            }
        }
        else
        {
            if (lockMovementGameObject)
            {
                Destroy(lockMovementGameObject);
                lockMovementGameObject = null;
            }
        }

        // bMovementLocked changes only when this RPC arrives, including on the sender, since it
        // goes to All.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_MOVEMENT_LOCKED, RPCRecievers.All, bLocked);
        }
    }
    protected virtual void OnMovementLockedChanged(bool bLocked)
    {

    }

    /// <summary>
    /// Runs each frame while IsInWater holds, so entering a mask ends it on the next frame. For
    /// example, water at y 0 and the vehicle at y -3.5 give depth 3.5, which starts the timer at,
    /// say, time 10. If the depth stays at 3 or more, occupants are evacuated at time 12 and the
    /// vehicle vanishes. Rising above depth 3 clears the tick, and the timer starts over on the
    /// next dive.
    /// </summary>
    IEnumerator UpdateWaterEnumerator()
    {
        while (IsInWater())
        {
            deepInWater = water.transform.position.y - transform.position.y;

            if (deepInWater >= DestoryDeepWater)
            {
                if(!bDeepDestroyTick)
                {
                    bDeepDestroyTick = true;
                    timeInDeepDestroyWater = Time.time;
                }
            }
            else
            {
                bDeepDestroyTick = false;
            }

            if (ShouldDestroyWhenUnderWaterTooLong() && bDeepDestroyTick && Time.time - timeInDeepDestroyWater >= DestroyDeepWaterTime)
            {
                bDeepDestroyTick = false;
                playerVehicle.EvacuateAll();

                VanishComponent.VanishAndDestroy(gameObject);
            }

            yield return null;
        }

        waterUpdateCoroutine = null;
    }

    /// <summary>
    /// Stops any running water loop before starting a new one, so at most one runs;
    /// bDeepDestroyTick is kept, so a timer already running carries over.
    /// </summary>
    protected virtual void OnEnteredWater(Water water)
    {
        onEnteredWater?.Invoke(water);

        if (waterUpdateCoroutine != null)
        {
            StopCoroutine(waterUpdateCoroutine);
            waterUpdateCoroutine = null;
        }

        if (waterUpdateCoroutine == null)
        {
            waterUpdateCoroutine = StartCoroutine(UpdateWaterEnumerator());
        }
    }
    protected virtual void OnExitedWater(Water water)
    {
        onExitedWater?.Invoke(water);

        if (waterUpdateCoroutine != null)
        {
            StopCoroutine(waterUpdateCoroutine);
            waterUpdateCoroutine = null;
        }
    }

    /// <summary>
    /// Entering a water trigger records the water, but the loop starts only when no mask covers the
    /// vehicle.
    /// </summary>
    public void OnEnteredWater(Water water, Collider collider)
    {
        this.water = water;
        if (waterMasks.Count == 0)
        {
            OnEnteredWater(water);
        }
    }
    /// <summary>
    /// Leaving clears the water and depth whatever masks are present, and stops the loop.
    /// </summary>
    public void OnExitedWater(Water water, Collider collider)
    {
        this.water = null;
        deepInWater = 0.0f;
        
        OnExitedWater(water);
    }
    public void OnEnteredWaterMask(WaterMask waterMask, Collider collider)
    {
        waterMasks.Add(waterMask);
    }
    /// <summary>
    /// When the last mask is left while still in water, the entry logic runs again and restarts the
    /// loop.
    /// </summary>
    public void OnExitedWaterMask(WaterMask waterMask, Collider collider)
    {
        waterMasks.Remove(waterMask);
        if (water && waterMasks.Count == 0)
        {
            OnEnteredWater(water);
        }
    }

    /// <summary>
    /// bOptimizedLock keeps this component's own handle in the lock list at most once: optimizing
    /// locks movement and de-optimizing releases it.
    /// </summary>
    public virtual void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        if (rigidbody == null)
        {
            rigidbody = GetComponent<Rigidbody>();
        }

        if (bOptimizedLock != bIsOptimized)
        {
            bOptimizedLock = bIsOptimized;
            ServerSetLockMovement(this, bIsOptimized);
        }
    }
    /// <summary>
    /// Reports whether switching to the requested state is allowed. Entering optimized mode needs
    /// both speeds at or below 0.3 on consecutive calls spanning 3 seconds; the first quiet call
    /// only starts the timer, and any faster call resets it. Leaving is always allowed.
    /// </summary>
    public virtual bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (bIsOptimized)
        {
            if (rigidbody == null)
            {
                rigidbody = GetComponent<Rigidbody>();
            }

            if (rigidbody.velocity.magnitude > 0.3f)
            {
                bLastFrameWasReadyOptimized = false;
                return false;
            }

            if (rigidbody.angularVelocity.magnitude > 0.3f)
            {
                bLastFrameWasReadyOptimized = false;
                return false;
            }

            if (!bLastFrameWasReadyOptimized)
            {
                bLastFrameWasReadyOptimized = true;
                timeSinceOptimizedIsReady = Time.time;
                return false;
            }

            if (Time.time - timeSinceOptimizedIsReady >= 3.0f)
            {
                return true;
            }

            return false;
        }
        else
        {
            bLastFrameWasReadyOptimized = false;
            return true;
        }
    }

    /// <summary>
    /// Applies the lock state from the RPC, then notifies listeners before running the subclass
    /// hook.
    /// </summary>
    private void ClientSetMovementLocked(HawkNetReader reader, HawkRPCInfo info)
    {
        bMovementLocked = reader.ReadBoolean();
        onMovementLockedChanged?.Invoke(playerVehicle, bMovementLocked);
        OnMovementLockedChanged(bMovementLocked);
    }

    protected Rigidbody[] GetAllRigidbodies()
    {
        return GetComponentsInChildren<Rigidbody>();
    }
}
