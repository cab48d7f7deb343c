/*
 * Manages players entering and leaving a vehicle's seats, with the server as the only side that
 * changes occupancy. On the server, EnterAction and ExitAction check availability and update
 * vehicleInfo. They also raise driver-changed and entry/exit hooks and events, and run
 * HandleEnterVehicle or HandleExitVehicle to seat or unseat the character. On the next frame a
 * buffered RPC replicates the occupant list. Clients accept only newer stamped snapshots, replace
 * their vehicleInfo and diff old against new to raise the same entry, exit and driver events
 * locally. An interactable flag is replicated with timesteps, and on world-object replacement the
 * occupants are moved into the matching component on the replacement.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionEnterExitInteract : BaseActionEnterExitInteract
{
    [SerializeField]
    protected VehicleSeatAllocation seatAllocation = new VehicleSeatAllocation();

    [SerializeField]
    protected bool bInteractable = true;

    /// <summary>
    /// Occupant list and driver for this vehicle; the server edits it in place, while on clients it
    /// is swapped wholesale for each accepted snapshot.
    /// </summary>
    protected VehicleInfo vehicleInfo = new VehicleInfo();
    /// <summary>
    /// When set, a player whose hip rigidbody moves at KNOCKOUT_EXIT_FORCE or faster on exit is
    /// knocked out; the constant is compared directly against speed magnitude.
    /// </summary>
    private bool bKnockoutPlayerIfGoingFast = true;
    private const float KNOCKOUT_EXIT_FORCE = 20;

    [SerializeField]
    protected CameraFocus cameraFocus;

    [SerializeField]
    protected bool bDisableExitCollisionCheck =false;

    protected WorldDynamicObject worldDynamicObject;

    /// <summary>
    /// Set when SetInteractable runs on the server before a network object exists, so NetworkStart
    /// can resend the flag once RPCs are available.
    /// </summary>
    protected bool bInteractableStartDirty = false;

    /// <summary>
    /// RPC ids returned by RegisterRPC; SendRPC needs these, so nothing may send before
    /// RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_VEHICLE_INFO_UPDATE;
    private byte RPC_CLIENT_INTERACTABLE;

    public event Action<PlayerController> onPlayerPreEnter;
    public event Action<PlayerController> onPlayerEntered;
    public event Action<PlayerController> onPlayerExited;

    public delegate void ActionEnterExitDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver);

    /// <summary>
    /// Raised on the server by enter, exit and evacuation, and on clients when a replicated
    /// snapshot names a different driver.
    /// </summary>
    public event ActionEnterExitDriverChanged onDriverChanged;

    protected override void OnSetup()
    {
        base.OnSetup();

        // The replacement hook is only wired when a WorldDynamicObject is found through
        // GetComponentElseParent; without one, OnReplacement never runs.
        worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
        
        if(worldDynamicObject != null)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Both handlers are registered with the Server validate mask, and their ids are kept for
        // the matching SendRPC calls.
        RPC_CLIENT_VEHICLE_INFO_UPDATE = networkObject.RegisterRPC(ClientVehicleInfoUpdate, RPCValidateMask.Server);
        RPC_CLIENT_INTERACTABLE = networkObject.RegisterRPC(ClientInteractable, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Replays a flag change that was made before networking started, forced so the
        // unchanged-value early return in SetInteractable is skipped.
        if(bInteractableStartDirty && networkObject.IsServer())
        {
            SetInteractable(bInteractable, true);
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        // Occupants are thrown out and ragdolled when the vehicle goes away, so no player stays
        // attached to a destroyed seat.
        EvacuateAll(true);
    }

    protected override void EnterAction(PlayerController playerController, bool bInformPlayer = true) {
        // The base call runs on every peer before the server-only guard; everything after it
        // changes occupancy and so runs only on the server.
        base.EnterAction(playerController);

        if(!networkObject.IsServer()) {
            return;
        }

        if(!playerController)
        {
            return;
        }

        if(!gameObject.activeInHierarchy) {
            return;
        }

        // The _NoInteract check ignores bInteractable, so server-driven entries such as Transfer
        // still succeed while players cannot interact.
        if(IsAvaliableToEnter_NoInteract(playerController)) {

            // The driver is sampled before Add because adding a player may make them the driver,
            // which is the only case that raises onDriverChanged here.
            PlayerController previousDriverController = GetDriverController();

            vehicleInfo.Add(playerController);

            if (previousDriverController != GetDriverController()) {
                onDriverChanged?.Invoke(this, previousDriverController, GetDriverController());
            }

            OnPlayerPreEnter(playerController);
            onPlayerPreEnter?.Invoke(playerController);

            HandleEnterVehicle(playerController);
            ServerVehicleInfoUpdate();

            if (bInformPlayer)
            {
                ServerSuccessfullyEntered(playerController);
            }

            OnPlayerEntered(playerController);
            onPlayerEntered?.Invoke(playerController);

            if(cameraFocus) {
                playerController.SetOwnerCameraFocus(cameraFocus);
            }

            if(worldDynamicObject) {
                worldDynamicObject.ForceReplacement();
            }

            return;
        }

        // A full vehicle or a refused base check ends here, so the requesting player is told the
        // request failed.
        ServerFailedRequest(playerController);
    }

    protected override void ExitAction(PlayerController playerController, bool bInformPlayer = true) {
        base.ExitAction(playerController);

        if(!networkObject.IsServer()) {
            return;
        }

        if(!playerController) {
            return;
        }

        // Same before-and-after driver comparison as entry, so removing the driver raises
        // onDriverChanged even though the exit is handled below.
        PlayerController previousDriverController = GetDriverController();

        bool bResult = vehicleInfo.Remove(playerController);
        
        if (previousDriverController != GetDriverController()) {
            onDriverChanged?.Invoke(this, previousDriverController, GetDriverController());
        }

        // Seat release and the replication update happen only when the player was really listed as
        // an occupant; otherwise only the failure notice may be sent.
        if (bResult)
        {
            HandleExitVehicle(playerController);
            ServerVehicleInfoUpdate();
            if (bInformPlayer)
            {
                ServerSuccessfullyExited(playerController);
            }
            OnPlayerExited(playerController);
            onPlayerExited?.Invoke(playerController);
        }
        else if (bInformPlayer)
        {
            ServerFailedRequest(playerController);
        }
    }

    protected virtual void OnPlayerPreEnter(PlayerController playerController) { }
    protected virtual void OnPlayerEntered(PlayerController playerController) { }
    protected virtual void OnPlayerExited(PlayerController playerController) { }

    /// <summary>
    /// Only acts when seatAllocation gives this player a seat. It switches the character to
    /// discrete collision detection, makes the body let go of everything, starts the delayed seat
    /// pose, disables input and points the player's transform at this vehicle.
    /// </summary>
    protected virtual void HandleEnterVehicle(PlayerController playerController)
    {
        if (seatAllocation.OccupySeat(playerController, out PlayerSeat seat))
        {
            PlayerCharacter character = playerController.GetPlayerCharacter();

            if(character)
            {
                PlayerCharacterMovement characterMovement = character.GetPlayerCharacterMovement();
                if(characterMovement) {
                    characterMovement.SetCollisionDetection(CollisionDetectionMode.Discrete);
                }

                PlayerBody playerBody = character.GetPlayerBody();
                if(playerBody)
                {
                    playerBody.ForceLetGoEverything();
                }

                // The pose is applied a few physics steps later by FixedAttachAnim rather than
                // here.
                StartCoroutine(FixedAttachAnim(seat, character));

                PlayerCharacterInput playerCharacterInput = character.GetPlayerCharacterInput();
                if(playerCharacterInput)
                {
                    playerCharacterInput.DisableControls(playerController);
                }

                playerController.SetPlayerTransform(transform);
            }
        }
    }

    /// <summary>
    /// Waits three fixed updates, then applies the seat's pose (sit, stand or saddle) with its
    /// attach type, rigidbody, transform and drive mode.
    /// </summary>
    IEnumerator FixedAttachAnim(PlayerSeat seat, PlayerCharacter character)
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        yield return fixedUpdate;
        yield return fixedUpdate;
        yield return fixedUpdate;

        // Re-checks occupancy after the wait, so a player who left or was removed in those steps
        // is not posed into the seat.
        if(character && vehicleInfo.IsPlayerInVehicle(character.GetPlayerController()))
        {
            PlayerCharacterAnimController animController = character.GetPlayerCharacterAnimController();
            if (animController)
            {
                switch (seat.GetSeatPose())
                {
                    case SeatPose.Sit:
                        animController.Sitdown(seat.GetAttachType(), seat.GetSeatRigidbody(), seat.GetSeatTransform(), seat.IsDriveMode());
                        break;
                    case SeatPose.Stand:
                        animController.Stand(seat.GetAttachType(), seat.GetSeatRigidbody(), seat.GetSeatTransform(), seat.IsDriveMode());
                        break;
                    case SeatPose.Saddle:
                        animController.Saddle(seat.GetAttachType(), seat.GetSeatRigidbody(), seat.GetSeatTransform(), seat.IsDriveMode());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reverses HandleEnterVehicle for a player whose seat was released. It restores continuous
    /// speculative collision, the default animation, the player's own transform and input. It then
    /// places the character at an exit point, may knock them out, and may move the camera back.
    /// </summary>
    protected virtual void HandleExitVehicle(PlayerController playerController){
        if(seatAllocation.UnoccupySeat(playerController, out PlayerSeat playerSeat))
        {
            PlayerCharacter character = playerController.GetPlayerCharacter();

            if (character)
            {
                PlayerCharacterMovement characterMovement = character.GetPlayerCharacterMovement();
                if (characterMovement)
                {
                    characterMovement.SetCollisionDetection(CollisionDetectionMode.ContinuousSpeculative);
                }

                PlayerCharacterAnimController characterAnimController = character.GetPlayerCharacterAnimController();
                if (characterAnimController)
                {
                    characterAnimController.Default();
                }

                playerController.SetPlayerTransform(character.GetPlayerTransform());

                PlayerCharacterInput playerCharacterInput = character.GetPlayerCharacterInput();
                if (playerCharacterInput)
                {
                    playerCharacterInput.EnableControls(playerController);
                }

                Transform seatExitTransform = playerSeat.GetSeatExitTransform();

                if (seatExitTransform)
                {
                    // Fallback when the own seat's exit is blocked and no other seat's exit is
                    // clear: 10 units straight above the vehicle with identity rotation.
                    Vector3 newPos = transform.position + Vector3.up * 10;
                    Quaternion newRot = Quaternion.identity;

                    // The seat's own exit is used when the collision check is disabled or its path
                    // is clear; otherwise the first seat with a clear exit path is taken.
                    if (!bDisableExitCollisionCheck && !IsSeatClearToExit(playerSeat))
                    {
                        // The loop includes the player's own seat, which fails again, so a blocked
                        // seat falls through to the next one in allocation order.
                        foreach(PlayerSeat seat in  seatAllocation.GetSeats())
                        {
                            if(seat)
                            {
                                Transform tempExit = seat.GetSeatExitTransform();
                                if(tempExit && IsSeatClearToExit(seat))
                                {
                                    newPos = tempExit.position;
                                    newRot = tempExit.rotation;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        newPos = seatExitTransform.position;
                        newRot = seatExitTransform.rotation;
                    }
                    character.SetPlayerPositionAndRotation(newPos, newRot);
                }

                Rigidbody hip = character.GetHipRigidbody();
                if(hip && bKnockoutPlayerIfGoingFast)
                {
                    // Example: with the default threshold of 20, a hip speed of 19.9 leaves the
                    // player standing and 20 or more knocks them out.
                    if(hip.velocity.magnitude >= KNOCKOUT_EXIT_FORCE)
                    {
                        character.GetRagdollController()?.Knockout();
                    }
                }

                //Only change camera focus if this vehicle isn't a replacement target
                if(!worldDynamicObject || 
                    !worldDynamicObject.IsOrignalObject() ||
                    !worldDynamicObject.IsMoveSceneOnChunkChanged()) {

                    CameraFocus pcCameraFocus = character.GetCameraFocus();
                    playerController.SetOwnerCameraFocus(pcCameraFocus);
                }
            }
        }
    }

    /// <summary>
    /// Casts a ray from the seat to its exit point, ignoring the Ragdoll layer and trigger
    /// colliders. Hits on this object, its children, or the rigidbody joined to it by a
    /// ConfigurableJoint are skipped. Any other hit means the path is blocked. A seat without an
    /// exit transform counts as clear.
    /// </summary>
    private bool IsSeatClearToExit(PlayerSeat seat)
    {
        Vector3 rayDir, seatExitPos, seatPos;
        int mask = ~LayerMask.GetMask("Ragdoll");

        Transform seatExitTransform = seat.GetSeatExitTransform();
        if (!seatExitTransform)
        {
            return true;
        }

        seatExitPos = seatExitTransform.position;
        seatPos = seat.GetSeatTransform().position;

        rayDir = seatExitPos - seatPos;

        ConfigurableJoint configurableJoint = GetComponent<ConfigurableJoint>();
        foreach (RaycastHit hit in Physics.RaycastAll(seatPos, rayDir.normalized, rayDir.magnitude, mask, QueryTriggerInteraction.Ignore))
        {
            if (
                !hit.collider.transform.IsChildOf(transform) &&
                hit.collider.transform != transform
                )
            {
                if(configurableJoint && configurableJoint.connectedBody && hit.collider.attachedRigidbody == configurableJoint.connectedBody)
                {
                    continue;
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Server-only; iterates a copy of the occupant list because Remove changes the list during the
    /// loop.
    /// </summary>
    public void EvacuateAll(bool bRagdollOnExit = true) {
        if(networkObject != null && networkObject.IsServer() && vehicleInfo.GetControllersInVehicleCount() > 0) {
            PlayerController driverController = GetDriverController();
            foreach (PlayerControllerMessage playerControllerMessage in new List<PlayerControllerMessage>(vehicleInfo.GetControllersInVehicle()))
            {
                HandleExitVehicle(playerControllerMessage.controller);
                ServerSuccessfullyExited(playerControllerMessage.controller);

                if (playerControllerMessage.controller != null)
                {
                    PlayerCharacter character = playerControllerMessage.controller.GetPlayerCharacter();
                    if(character) {
                        if(bRagdollOnExit) {
                            RagdollController ragdollController = character.GetRagdollController();
                            if (ragdollController) {
                                ragdollController.Ragdoll();
                            }
                        }
                    }

                    vehicleInfo.Remove(playerControllerMessage);
                    OnPlayerExited(playerControllerMessage.controller);
                    onPlayerExited?.Invoke(playerControllerMessage.controller);
                }
            }
            // The driver-changed event is raised once with null after all occupants are out, and
            // Clear then drops any entries the loop skipped before a single update is sent.
            onDriverChanged?.Invoke(this, driverController, null);
            vehicleInfo.Clear();
            ServerVehicleInfoUpdate();
        }
    }

    /// <summary>
    /// Like EvacuateAll but only for the given controller; onDriverChanged fires only if that
    /// controller was the driver when the call began.
    /// </summary>
    public void EvacuatePlayer(PlayerController controller, bool bRagdollOnExit = true) {
        if(networkObject != null && networkObject.IsServer() && vehicleInfo.GetControllersInVehicleCount() > 0) {
            PlayerController driverController = GetDriverController();
            foreach (PlayerControllerMessage playerControllerMessage in new List<PlayerControllerMessage>(vehicleInfo.GetControllersInVehicle()))
            {
                if (playerControllerMessage.controller != controller)
                {
                    continue;
                }

                HandleExitVehicle(playerControllerMessage.controller);
                ServerSuccessfullyExited(playerControllerMessage.controller);

                if (playerControllerMessage.controller != null)
                {
                    PlayerCharacter character = playerControllerMessage.controller.GetPlayerCharacter();
                    if(character) {
                        if(bRagdollOnExit) {
                            RagdollController ragdollController = character.GetRagdollController();
                            if (ragdollController) {
                                ragdollController.Ragdoll();
                            }
                        }
                    }

                    vehicleInfo.Remove(playerControllerMessage);
                    OnPlayerExited(playerControllerMessage.controller);
                    onPlayerExited?.Invoke(playerControllerMessage.controller);
                }
            }
            if(driverController == controller) {
                onDriverChanged?.Invoke(this, driverController, null);
            }
            ServerVehicleInfoUpdate();
        }
    }

    /// <summary>
    /// Walks the live list backwards so removing entry i cannot shift entries not yet visited; the
    /// driver is skipped and keeps their seat.
    /// </summary>
    public void EvacuateAllExceptDriver(bool bRagdollOnExit = true) {
        if(networkObject.IsServer()) {
            PlayerController driverController = GetDriverController();

            List<PlayerControllerMessage> controllerMessages = vehicleInfo.GetControllersInVehicle();
            for(int i = controllerMessages.Count - 1; i >= 0; --i)
            {
                PlayerControllerMessage playerControllerMessage = controllerMessages[i];
                if(playerControllerMessage.controller == driverController) {
                    continue;
                }

                HandleExitVehicle(playerControllerMessage.controller);
                ServerSuccessfullyExited(playerControllerMessage.controller);

                if (playerControllerMessage.controller != null)
                {
                    PlayerCharacter character = playerControllerMessage.controller.GetPlayerCharacter();
                    if(character) {
                        if(bRagdollOnExit) {
                            RagdollController ragdollController = character.GetRagdollController();
                            if (ragdollController) {
                                ragdollController.Ragdoll();
                            }
                        }
                    }

                    vehicleInfo.Remove(playerControllerMessage.controller);
                    OnPlayerExited(playerControllerMessage.controller);
                    onPlayerExited?.Invoke(playerControllerMessage.controller);
                }
            }

            ServerVehicleInfoUpdate();
        }
    }

    /// <summary>
    /// Moves each seated occupier of from into to, seat by seat. Exit handling runs only when the
    /// player was listed in from's vehicleInfo. EnterAction on to applies its own server and
    /// availability checks, and a player it rejects gets a failure notice.
    /// </summary>
    public static void Transfer(ActionEnterExitInteract from, ActionEnterExitInteract to) {
        for(int i = 0, count = from.seatAllocation.GetSeatCount(); i < count; ++i) {
            PlayerController playerController = from.seatAllocation.GetSeat(i).GetOccupier();
            if(playerController) {
                if(from.vehicleInfo.Remove(playerController)) {
                    from.HandleExitVehicle(playerController);
                }

                to.EnterAction(playerController);
            }
        }
    }

    /// <summary>
    /// Server-only handler for a WorldDynamicObject replacement: empties this vehicle silently,
    /// then re-enters the same players into the replacement.
    /// </summary>
    private void OnReplacement(HawkNetworkObject replacementObject) {
        if(!networkObject.IsServer()) {
            return;
        }

        List<PlayerControllerMessage> controllersInVehicle = vehicleInfo.GetControllersInVehicle();

        // A copy is needed because ExitAction removes entries from the live list, and the copy is
        // used again later for re-entry.
        List<PlayerControllerMessage> controllersInVehicleCopy = new List<PlayerControllerMessage>();
        controllersInVehicleCopy.AddRange(controllersInVehicle);

        for(int i = controllersInVehicleCopy.Count - 1; i >= 0; --i)
        {
            // bInformPlayer is false so players get no exit notice, since they are about to be put
            // into the replacement.
            ExitAction(controllersInVehicleCopy[i].controller, false);
        }

        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if(networkBehaviour)
        {
            Transform tempT = networkBehaviour.transform;
            // Picks the target component: if this object's name contains the replacement root's
            // name without "(Clone)", the root is used. Otherwise the replacement's child whose
            // name equals this object's name is used, falling back to the root.
            string name = tempT.name;
            name = name.Replace("(Clone)", "");
            if(!transform.name.Contains(name))
            {
                ActionEnterExitInteract[] arr = networkBehaviour.GetComponentsInChildren<ActionEnterExitInteract>();

                for (int i = 0; i < arr.Length; i++)
                {
                    if(arr[i].gameObject.name == transform.name)
                    {
                        tempT = arr[i].transform;
                        break;
                    }
                }
            }

            if (!tempT)
            {
                tempT = networkBehaviour.transform;
            }

            if (tempT)
            {
                ActionEnterExitInteract actionEnterExitInteract = tempT.gameObject.GetComponent<ActionEnterExitInteract>();

                // Re-entry runs through MainThreadManager, possibly postponed to the next frame,
                // and goes through RequestEnter so the target applies its own checks.
                MainThreadManager.Run(delegate
                {
                    if (actionEnterExitInteract)
                    {
                        foreach (PlayerControllerMessage playerControllerMessage in controllersInVehicleCopy)
                        {
                            actionEnterExitInteract.RequestEnter(playerControllerMessage.controller);
                        }
                    }
                }, bPostponeToNextFrameIfNecessary: true);
            }
        }
    }

    private Coroutine serverSendInfoCoroutine;

    /// <summary>
    /// Server-only; the snapshot is sent from a coroutine on the NetworkCoroutine instance, and
    /// nothing is sent when that instance is missing.
    /// </summary>
    private void ServerVehicleInfoUpdate() {

        if(networkObject == null || !networkObject.IsServer()) {
            return;
        }

        if(serverSendInfoCoroutine != null) {
            StopCoroutine(serverSendInfoCoroutine);
            serverSendInfoCoroutine = null;
        }

        if(NetworkCoroutine.Instance) {
            serverSendInfoCoroutine = NetworkCoroutine.Instance.StartCoroutine(ServerVehicleInfoUpdate_Internal());
        }
    }

    private IEnumerator ServerVehicleInfoUpdate_Internal() {
        // Waits one frame so the snapshot reflects the occupancy after the caller's remaining
        // steps.
        yield return null;
        if(networkObject != null && networkObject.IsServer()) {
            // Sent buffered to all receivers with the current timestep as stamp, followed by the
            // serialized vehicleInfo.
            networkObject.SendRPC(RPC_CLIENT_VEHICLE_INFO_UPDATE, true, RPCRecievers.AllBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), vehicleInfo.SerializeNonAlloc());
        }
        serverSendInfoCoroutine = null;
    }

    private ulong setInteractableTimestep;

    /// <summary>
    /// The server already holds the value it set, so only clients apply it; an update with a
    /// timestep not newer than the last one applied is dropped.
    /// </summary>
    private void ClientInteractable(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        bool bTempInteractable = reader.ReadBoolean();

        ulong timestep = reader.ReadUInt64();

        if(timestep > setInteractableTimestep)
        {
            setInteractableTimestep = timestep;
            bInteractable = bTempInteractable;
        }
    }

    private ulong vehicleInfoStamp = 0;

    /// <summary>
    /// Stamps must strictly increase: after accepting 5, a snapshot stamped 5 or 4 is ignored and
    /// one stamped 6 is applied.
    /// </summary>
    private void ClientVehicleInfoUpdate(HawkNetReader reader, HawkRPCInfo info) {
        ulong stamp = reader.ReadUInt64();
        if(vehicleInfoStamp >= stamp)
        {
            return;
        }

        vehicleInfoStamp = stamp;

        // The deserialized snapshot replaces vehicleInfo outright; events are only raised when
        // both the old and the new snapshot are non-null.
        VehicleInfo tempVehicleInfo = reader.ReadBytesAndSize().Deserialize<VehicleInfo>();
        VehicleInfo oldVehicleInfo = vehicleInfo;
        vehicleInfo = tempVehicleInfo;
        
        if (tempVehicleInfo != null && oldVehicleInfo != null)
        {
            if(tempVehicleInfo.GetDriverController() != oldVehicleInfo.GetDriverController()) {
                onDriverChanged?.Invoke(this, oldVehicleInfo.GetDriverController(), tempVehicleInfo.GetDriverController());
            }

            List<PlayerControllerMessage> oldControllers = oldVehicleInfo.GetControllersInVehicle();
            List<PlayerControllerMessage> newControllers = tempVehicleInfo.GetControllersInVehicle();

            // Controllers present before but absent now raise exit events, then controllers new in
            // this snapshot raise entry events; a player listed in both raises nothing.
            foreach (PlayerControllerMessage playerControllerMessage in oldControllers)
            {
                if (playerControllerMessage.controller && !newControllers.Exists(x => x != null && x.controller == playerControllerMessage.controller))
                {
                    OnPlayerExited(playerControllerMessage.controller);
                    onPlayerExited?.Invoke(playerControllerMessage.controller);
                }
            }

            foreach (PlayerControllerMessage playerControllerMessage in newControllers)
            {
                if (playerControllerMessage.controller && !oldControllers.Exists(x => x != null && x.controller == playerControllerMessage.controller))
                {
                    OnPlayerEntered(playerControllerMessage.controller);
                    onPlayerEntered?.Invoke(playerControllerMessage.controller);
                }
            }

        }
    }

    public void SetShouldKnockoutbPlayerIfGoingFast(bool bKnockoutPlayerIfGoingFast) {
        this.bKnockoutPlayerIfGoingFast = bKnockoutPlayerIfGoingFast;
    }


    /// <summary>
    /// Unchanged values return early unless bForce is set, and clients return without changing
    /// anything. On the server the value is stored and broadcast with the current timestep. If no
    /// network object exists yet, it is only marked for resending in NetworkStart.
    /// </summary>
    public void SetInteractable(bool bInteractable, bool bForce = false)
    {
        if(this.bInteractable == bInteractable && !bForce)
        {
            return;
        }

        if (!(HawkNetworkManager.DefaultInstance.IsServer()))
        {
            return;
        }

        this.bInteractable = bInteractable;
        if(networkObject != null) {
            networkObject.SendRPC(RPC_CLIENT_INTERACTABLE, true, RPCRecievers.AllBuffered, bInteractable, HawkNetworkManager.DefaultInstance.GetTimestep());
        }
        else
        {
            bInteractableStartDirty = true;
        }
    }

    /// <summary>
    /// Example: with 2 seats and 2 occupants, 2 &lt; 2 is false, so entry is refused even if the
    /// base check and bInteractable pass.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController) {
        return base.IsAvaliableToEnter(playerController) && vehicleInfo.GetControllersInVehicleCount() < seatAllocation.GetSeatCount() && bInteractable;
    }

    protected virtual bool IsAvaliableToEnter_NoInteract(PlayerController playerController) {
        return base.IsAvaliableToEnter(playerController) && vehicleInfo.GetControllersInVehicleCount() < seatAllocation.GetSeatCount();
    }

    public int GetControllersInVehicleCount()
    {
        return vehicleInfo.GetControllersInVehicleCount();
    }

    public PlayerController GetDriverController()
    {
        return vehicleInfo.GetDriverController();
    }

    public VehicleInfo GetVehicleInfo() {
        return vehicleInfo;
    }

    public PlayerSeat GetDriversSeat()
    {
        return seatAllocation.GetDriversSeat();
    }

    public PlayerSeat GetSeat(int index)
    {
        return seatAllocation.GetSeat(index);
    }

    public PlayerSeat[] GetSeats()
    {
        return seatAllocation.GetSeats();
    }

    public int GetSeatCount()
    {
        return seatAllocation.GetSeatCount();
    }

    public int GetSeatIndex(PlayerSeat playerSeat)
    {
        return seatAllocation.GetSeatIndex(playerSeat);
    }

    public void SetCameraFocus(CameraFocus cameraFocus)
    {
        this.cameraFocus = cameraFocus;
    }

    public CameraFocus GetCameraFocus() {
        return cameraFocus;
    }

    /// <summary>
    /// Called when the component is reset, and picks up a CameraFocus on the same object as the
    /// default.
    /// </summary>
    protected virtual void Reset()
    {
        cameraFocus = GetComponent<CameraFocus>();
    }
}
