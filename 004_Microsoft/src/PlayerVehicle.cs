using Unity;
using System;
using System.Collections.Generic;
using HawkNetworking;
using CC.Vehicle.Customise;
using UnityEngine;

/// <summary>
/// Base for networked vehicles. The server owns the enabled state, personal-vehicle state, active
/// state and destruction, and replicates them to clients by RPC.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(WorldDynamicObject))]
// Vehicles can be driven onto a new platforms, this feature will request server authority for the vehicle since client's are in control
// We do not want the vehicle to be under the control of the client, and only the host to migrate the platform they're on (which would cause the person to be teleported back onto the station when they left)
[RequireComponent(typeof(Platform))]
[RequireComponent(typeof(GUIDComponent))]
public abstract class PlayerVehicle : HawkNetworkBehaviour, IDestoryGameObject, IVehicle
{
    // RPCs

    private byte RPC_CLIENT_SET_VEHICLE_ENABLED = 0;

    private byte RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE = 0;

    private byte RPC_CLIENT_SET_GAMEOBJECT_ACTIVE = 0;

    private byte RPC_CLIENT_VEHICLE_DESTROY = 0;

    // Events

    public HawkAction<PlayerController> onPlayerEntered = new HawkAction<PlayerController>();

    public HawkAction<PlayerController> onPlayerExited = new HawkAction<PlayerController>();

    public ActionEnterExitInteract.ActionEnterExitDriverChanged onPlayerDriverChanged;

    public delegate void OnVehicleEnabledDelegate(bool bVehicleEnabled);

    public OnVehicleEnabledDelegate onVehicleEnabledChanged;

    public HawkAction<PlayerVehicle> onEnable = new HawkAction<PlayerVehicle>();

    public HawkAction<PlayerVehicle> onDisable = new HawkAction<PlayerVehicle>();

    public Action<PlayerVehicle> onVehicleDestroyed = null;

    public Action<bool> onOptimizationChanged = null;

    public delegate void OnVehicleIndestructableDelegate(PlayerVehicle playerVehicle, bool bIsIndestructable);

    public OnVehicleIndestructableDelegate onIndestructableChanged = null;

    [SerializeField]
    private bool bDebugOptimizationRadius = false;

    [SerializeField]
    protected ActionEnterExitInteract actionInteract = null;

    [SerializeField]
    private float optimizationRadius = 5;

    // Components

    protected WorldDynamicObject worldDynamicObject = null;

    protected GUIDComponent guidComponent = null;

    protected PlayerVehicleCustomizeBase vehicleCustomize = null;

    protected PlayerVehicleMovement playerVehicleMovementBase = null;

    // not allowed to be optimized because it is in use, keep track of this to stop the wake up flicker

    private List<object> isNotAllowedOptimizationHandles = new List<object>();

    /// <summary>
    /// The vehicle counts as indestructable while at least one handle is held. A handle is counted
    /// once even if added more than once.
    /// </summary>
    private List<object> indestructableHandles = new List<object>();

    protected bool bIsAPersonalVehicle = false;

    protected bool bIndestructable = false;

    // Has the game object been destroyed, mirrors what the server has decided
    // It is illegal to do anything after a Destroy(gameObject), but Unity doesn't check that, so this may happen
    // Ex: Station dynamic replacement where an older PlayerVehicle object may have been saved and restored
    protected bool bHasUnityDestroyed = false;

    // Cache the allowed scene change state, which the dynamic world object will set to false
    // When we are being driven, to keep it referenced during migration
    private bool bAllowedSceneChange = false;

    private bool bIsOptimized = false;

    private bool bOptimizedFirstSet = false;

    /// <summary>
    /// Shared buffer reused on every enable change to avoid allocating. This only holds while it is
    /// not used re-entrantly.
    /// </summary>
    private static List<IPlayerVehicleEnableChanged> StaticEnableCache = new List<IPlayerVehicleEnableChanged>();

    /// <summary>
    /// Timestep of the newest enable RPC applied. Older ones that arrive late are dropped.
    /// </summary>
    private ulong previousVehicleEnabledTimestep = 0;

    /// <summary>
    /// Timestep of the newest active-state RPC applied. Equal or older timesteps are ignored.
    /// </summary>
    private ulong timestepActive = 0;

    protected override void Awake()
    {
        base.Awake();

        if (!actionInteract)
        {
            actionInteract = GetComponentInChildren<ActionEnterExitInteract>();
        }

        worldDynamicObject = GetComponent<WorldDynamicObject>();

        // Read before anything can change it. OnPlayerDriverChanged acts only when this starting
        // value was true.
        bAllowedSceneChange = worldDynamicObject.IsAllowedSceneChange();

        playerVehicleMovementBase = GetComponent<PlayerVehicleMovement>();

        if(actionInteract != null)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
            actionInteract.onPlayerExited += OnPlayerExited;

            actionInteract.onDriverChanged += OnPlayerDriverChanged;
        }

        worldDynamicObject.onReplacement += OnReplacement;

        // The first call sets the optimized state without waiting for the movement component to
        // confirm. This needs PlayerVehicleMovement to be on the object, because SetIsOptimized
        // uses it.
        SetIsOptimized(true);
    }

    protected virtual void Reset()
    {
        if (!GetComponent<HawkTransformSync>())
        {
            gameObject.AddComponent<HawkTransformSync>();
        }

        if (!GetComponent<ActionEnterExitInteract>())
        {
            gameObject.AddComponent<ActionEnterExitInteract>();
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // The `this` check stops a vehicle that Unity has already destroyed from being registered.
        if (VehicleManager.Instance && this)
        {
            VehicleManager.GetRawInstance().Assign(this);
        }

        // Default to disable at start of day, until things are setup
        SetVehicleEnabled(false, false, true);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE = networkObject.RegisterRPC(ClientSetIsAPersonalVehicle);

        RPC_CLIENT_SET_VEHICLE_ENABLED = networkObject.RegisterRPC(ClientSetVehicleEnabled);

        RPC_CLIENT_SET_GAMEOBJECT_ACTIVE = networkObject.RegisterRPC(ClientSetGameObjectActive);

        RPC_CLIENT_VEHICLE_DESTROY = networkObject.RegisterRPC(ClientVehicleDestroy);
    }

    protected virtual void Update()
    {

    }

    protected virtual void FixedUpdate()
    {

    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Set first, so calls that still arrive after destruction can see it and bail out.
        bHasUnityDestroyed = true;

        if (UnitySingleton<VehicleManager>.InstanceExists)
        {
            UnitySingleton<VehicleManager>.GetRawInstance().Unassign(this);
        }

        // Clear References

        worldDynamicObject = null;

        playerVehicleMovementBase = null;

        actionInteract = null;

        // Events

        onPlayerEntered.Clear();
        onPlayerExited.Clear();

        onPlayerEntered = null;
        onPlayerExited = null;

        onPlayerDriverChanged = null;

        onVehicleEnabledChanged = null;

        // The events are cleared and set to null, so listeners do not keep the destroyed vehicle
        // alive.
        onEnable.Clear();
        onEnable = null;

        onDisable.Clear();
        onDisable = null;

        onVehicleDestroyed = null;

        onOptimizationChanged = null;

        onIndestructableChanged = null;
    }

    public void DestroyGameObject()
    {
        // Only the server may destroy the vehicle
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Indestructable vehicles ignore the request
        if (IsIndestructable())
        {
            return;
        }

        // Clients are told first so they disable locally before the network object goes away.
        networkObject.SendRPC(RPC_CLIENT_VEHICLE_DESTROY, RPCRecievers.All);

        // Destroy the network object, this will stop serialization
        // Doing a Unity Destroy would unallocate our reference here and cause errors
        networkObject.Destroy(0.5f);

        // Evacuate people inside if they didn't serve a purpose within the world
        // eg player spawned
        if (worldDynamicObject && !worldDynamicObject.IsOrignalObject())
        {
            EvacuateAll();
        }
    }

    public void EvacuateAll()
    {
        foreach (ActionEnterExitInteract actionEnterExit in GetComponentsInChildren<ActionEnterExitInteract>())
        {
            if (actionEnterExit)
            {
                actionEnterExit.EvacuateAll(true);
            }
        }
    }

    public void AddNotAllowedOptimizationHandle(object handle)
    {
        const bool bIsOptimizedState = false;

        isNotAllowedOptimizationHandles.Add(handle);
        
        // Only the first handle forces de-optimization. Later handles only add to the list.
        // Removing handles never re-optimizes by itself.
        if(isNotAllowedOptimizationHandles.Count == 1)
        {
            SetIsOptimized(bIsOptimizedState);
        }
    }

    public void RemoveNotAllowedOptimizationHandle(object handle)
    {
        isNotAllowedOptimizationHandles.Remove(handle);
    }

    // This will only setEnabled toggle if nothing is stopping it from being enabled (locked, no one on board, etc)
    //
    // bServerReplicate when true will let clients know too
    // bForced will default to silently return if the new value is the same as the value we want it as
    //
    // Note: Disabiling the vehicle stops all input to the vehicle!
    public void SetVehicleEnabled(bool bEnabled, bool bServerReplicate = true, bool bForced = false)
    {
        // In the joining phase, a client simulates until the OnGameReady() event, hence the setting here on boot
        // This bForced value is typically true when we've just joined
        if (enabled == bEnabled && !bForced)
        {
            return;
        }

        enabled = bEnabled;

        // For clients who had their requests denied, otherwise we'd be scrolling around for nothing
        if (bServerReplicate && networkObject != null && networkObject.IsServer())
        {
            // Carries the timestep so clients can drop out-of-order updates. Clients are never
            // told to forward it.
            networkObject.SendRPC(RPC_CLIENT_SET_VEHICLE_ENABLED, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bEnabled);
        }

        SetVehicleEnabled_Internal(bEnabled);

        if (bEnabled)
        {
            // An enabled vehicle always comes out of optimization. Disabling does not re-optimize
            // it.
            SetIsOptimized(false);
        }

        // if this is also a vehicle mod dependent (like WheelSkidSmoke) on some objects, proxy the information along to them
        {
            StaticEnableCache.Clear();

            // Enable changes are passed on to every IPlayerVehicleEnableChanged component on this
            // same object, not on its children.
            GetComponents(StaticEnableCache);

            for (int index = 0; index < StaticEnableCache.Count; index++)
            {
                IPlayerVehicleEnableChanged enableChanged = StaticEnableCache[index];

                enableChanged.OnVehicleEnabledChanged(bEnabled);
            }
        }

        onVehicleEnabledChanged?.Invoke(bEnabled);
    }

    protected virtual void SetVehicleEnabled_Internal(bool bEnabled)
    {

    }

    public bool IsVehicleEnabled()
    {
        return enabled;
    }

    public void SetLockMovement(object handle, bool bLocked)
    {
        if (playerVehicleMovementBase)
        {
            playerVehicleMovementBase.ServerSetLockMovement(handle, bLocked);
        }
    }

    public void SetIndestructable(object handle, bool bIndestructable)
    {
        if (bIndestructable)
        {
            if (!indestructableHandles.Contains(handle))
            {
                indestructableHandles.Add(handle);

                if (indestructableHandles.Count == 1)
                {
                    this.bIndestructable = true;

                    onIndestructableChanged?.Invoke(this, this.bIndestructable);
                }
            }
        }
        else 
        {
            // Remove returns false for an unknown handle, so releasing a handle that was never
            // added cannot clear the flag.
            if (indestructableHandles.Remove(handle) && indestructableHandles.Count == 0)
            {
                this.bIndestructable = false;

                onIndestructableChanged?.Invoke(this, this.bIndestructable);
            }
        }
    }

    public bool IsIndestructable()
    {
        return bIndestructable;
    }

    public bool IsLockedMovement()
    {
        return playerVehicleMovementBase && playerVehicleMovementBase.IsLockedMovement();
    }

    public PlayerController GetDriverPlayerController()
    {
        return actionInteract == null ? null : actionInteract.GetDriverController();
    }

    public void IterateControllersInVehicle(Action<PlayerController> expression)
    {
        if(actionInteract)
        {
            foreach (PlayerSeat seat in actionInteract.GetSeats())
            {
                PlayerController controller = seat.GetOccupier();

                if(controller && expression != null)
                {
                    expression(controller);
                }
            }
        }
    }

    public ActionEnterExitInteract GetActionEnterExitInteract()
    {
        return actionInteract;
    }

    public WorldDynamicObject GetWorldDynamicObject()
    {
        return worldDynamicObject;
    }

    public Guid GetGuid()
    {
        return GetGUIDComponent().GetGUID();
    }

    public string GetGuidRaw()
    {
        return GetGUIDComponent().GetGUIDString();
    }

    public GUIDComponent GetGUIDComponent()
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        return guidComponent;
    }

    public PlayerVehicleCustomizeBase GetVehicleCustomize()
    {
        if(!vehicleCustomize)
        {
            vehicleCustomize = GetComponent<PlayerVehicleCustomizeBase>();
        }

        return vehicleCustomize;
    }

    public PlayerVehicleMovement GetVehicleMovementBase()
    {
        return playerVehicleMovementBase;
    }

    /// <summary>
    /// Is this vehicle someone's personal vehicle?
    /// </summary>
    /// <returns></returns>
    public bool IsPersonalVehicle()
    {
        return bIsAPersonalVehicle;
    }

    public bool IsDriverTheOwner()
    {
        PlayerController driverPlayerController = GetDriverPlayerController();

        if (driverPlayerController)
        {
            return IsPersonalVehicle(driverPlayerController);
        }

        return false;
    }

    public bool IsPersonalVehicle(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        
            if (employment)
            {
                return employment.GetPersonalVehicle() == this;
            }
        }

        return false;
    }

    /// <summary>
    /// This assumes its the server making this request
    /// </summary>
    /// <param name="bIsAPersonalVehicle"></param>
    public void SetIsPersonalVehicle(bool bIsAPersonalVehicle)
    {
        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            Debug.LogError("Clients cannot set whether this is a personal vehicle");

            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE, true, RPCRecievers.All, bIsAPersonalVehicle);

        SetIsPersonalVehicle_Internal(bIsAPersonalVehicle);
    }

    private void SetIsPersonalVehicle_Internal(bool bIsAPersonalVehicle)
    {
        this.bIsAPersonalVehicle = bIsAPersonalVehicle;
    }

    public void SetInteractable(bool bInteractable)
    {
        if (actionInteract)
        {
            actionInteract.SetInteractable(bInteractable, false);
        }
    }

    public void SetIsOptimized(bool bIsOptimized)
    {
        if (this.bIsOptimized == bIsOptimized && bOptimizedFirstSet)
        {
            return;
        }

        if (isNotAllowedOptimizationHandles.Count > 0 && bIsOptimized)
        {
            return;
        }

        // Needs playerVehicleMovementBase to be present. The state changes only if movement
        // accepts it, or if this is the first optimize request.
        bool bOptimizationButtonIsAlreadySet = playerVehicleMovementBase.OnCheckIsOptimizedUpdated(bIsOptimized);

        if (bOptimizationButtonIsAlreadySet || (!bOptimizedFirstSet && bIsOptimized))
        {
            bOptimizedFirstSet = true;

            this.bIsOptimized = bIsOptimized;

            playerVehicleMovementBase.OnIsOptimizedUpdated(bIsOptimized);

            onOptimizationChanged?.Invoke(bIsOptimized);
        }
    }

    public float GetOptimizationRadius()
    {
        return optimizationRadius;
    }

    public void ServerSetGameObjectActive(bool bIsActive)
    {
        // Server only
        if (networkObject == null || !networkObject.IsServer() || bHasUnityDestroyed)
        {
            return;
        }

        // Set on the server before the RPC goes out, with the timestep so clients can reject stale
        // toggles.
        gameObject.SetActive(bIsActive);

        networkObject.SendRPC(RPC_CLIENT_SET_GAMEOBJECT_ACTIVE, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bIsActive);
    }

    private void ClientVehicleDestroy(HawkNetReader reader, HawkRPCInfo info)
    {
        OnVehicleDestroyed();
    }

    protected virtual void OnPlayerEntered(PlayerController playerController)
    {
        onPlayerEntered?.Invoke(playerController);
    }

    protected virtual void OnPlayerExited(PlayerController playerController)
    {
        onPlayerExited?.Invoke(playerController);
    }

    protected virtual void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Personal Vehicles have no migration
        // Non personal vehicles that are not on a player's property have to migrate
        // Apartments make this complicated
        if (bAllowedSceneChange && !IsPersonalVehicle() && worldDynamicObject)
        {
            // This is transient state & will be synced to the client side
            // Don't allow migration while being driven
            worldDynamicObject.SetAllowedSceneChanged(!currentDriver);
        }

        onPlayerDriverChanged?.Invoke(actionInteract, previousDriver, currentDriver);
    }

    // Engine message; subclasses (PlayerVehicleRoad) extend it. The base vehicle has nothing to undo.
    protected virtual void OnDisable()
    {
    }

    protected virtual void OnVehicleDestroyed()
    {
        foreach(IOnVehicleDestroy onVehicleDestroy in GetComponentsInChildren<IOnVehicleDestroy>())
        {
            if (onVehicleDestroy != null)
            {
                onVehicleDestroy.OnVehicleDestroyed(this);
            }
        }

        onVehicleDestroyed?.Invoke(this);

        // Turn self off as client
        // Local disable because the client does not know whether its actually the thing that we're meant to delete
        // Server disables client side registration
        gameObject.SetActive(false);
    }

    // Runs on client and server
    protected virtual void OnReplacement(HawkNetworkObject replacingObjectNetworkObject)
    {
        // Optimization is lifted on the replacement object, not on this one.
        if (replacingObjectNetworkObject.GetNetworkBehaviour() is PlayerVehicle playerVehicle && playerVehicle)
        {
            // The replacement object has probably missed Off()s from the optimizers, tidy that up 
            playerVehicle.SetIsOptimized(false);
        }
    }

    #region Networking

    // RPCs

    // Server -> Clients
    private void ClientSetVehicleEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        // Server does not need to replicate
        if (networkObject.IsServer())
        {
            return;
        }

        ulong timestepLastEnabled = reader.ReadUInt64();

        // Equal timesteps are still applied, so a repeat of the latest state goes through.
        if (previousVehicleEnabledTimestep > timestepLastEnabled)
        {
            return;
        }

        previousVehicleEnabledTimestep = timestepLastEnabled;

        bool result = reader.ReadBoolean();

        // Not forced, so a value that matches the current state does nothing.
        SetVehicleEnabled(result, false);
    }

    // Server -> All Clients
    private void ClientSetIsAPersonalVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        bool result = reader.ReadBoolean();

        SetIsPersonalVehicle_Internal(result);
    }

    // Server -> Clients
    private void ClientSetGameObjectActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        ulong timestepLastActive = reader.ReadUInt64();

        // Unlike the enable RPC, an equal timestep is rejected here too.
        if (timestepActive >= timestepLastActive)
        {
            return;
        }

        timestepActive = timestepLastActive;

        bool result = reader.ReadBoolean();

        gameObject.SetActive(result);
    }
    #endregion

    private void OnDrawGizmosSelected()
    {
        if (bDebugOptimizationRadius)
        {
            Gizmos.color = Color.magenta;

            Gizmos.DrawWireSphere(transform.position, optimizationRadius);
        }
    }
}
