/*
 * Runs a rod state machine held by the server: Idle, then Casting, Waiting and Biting, then back
 * to Idle. Update on the seated player's own machine only sends cast or reel requests. ServerCast,
 * ServerReel, the cast animation event and the FishingSystem callbacks change the state on the
 * server, and ServerSetState mirrors each change to the other peers through ClientState together
 * with the cast point. ClientCast reaches every peer so each one plays the cast animation, and the
 * event from that animation is what lets the server start waiting. Each peer picks its sound from
 * the previous and the new state.
 */
using System;
using HawkNetworking;
using Rewired;
using UnityEngine;

/// <summary>
/// A fishing rod the seated player uses: pressing cast throws the line in front of the rod; the
/// server then waits for a fish to bite at that spot (FishingSystem). Pressing reel while a fish
/// bites catches it: the server spawns the fish, reports it through onServerFishCaught and counts
/// it for the player; waiting too long misses it and the wait starts again. Reeling in with no
/// bite brings the line back.
/// </summary>
public class FishingRod : HawkNetworkBehaviour
{
    /// <summary>
    /// Backed by a byte so ServerSetState can send it as one byte and ClientState can cast it back.
    /// </summary>
    private enum FishingRodState : byte
    {
        Idle,
        Casting,
        Waiting,
        Biting
    }

    /// <summary>
    /// The trigger name is hashed once, so ClientCast sets the trigger without a string lookup on
    /// each cast.
    /// </summary>
    private static readonly int AnimatorCastID = Animator.StringToHash("tCast");

    [SerializeField] private ActionEnterExitInteract actionInteract;
    [SerializeField] private Transform castOriginTransform;
    [SerializeField] private float castDistance = 10.0f;
    /// <summary>
    /// The Rewired action that Update reads as the single cast and reel button.
    /// </summary>
    [SerializeField] private string castActionName = "VehicleFire";
    [SerializeField] private FishingRodSound rodSound;
    [SerializeField] private Animator animator;

    /// <summary>
    /// Raised on the server once the caught prefab has spawned; the fish is null when the spawned
    /// object has no FishingFish component.
    /// </summary>
    public Action<PlayerController, FishingFish> onServerFishCaught;

    /// <summary>
    /// The IDs that RegisterRPC returns; SendRPC needs them, so they hold only after RegisterRPCs
    /// has run.
    /// </summary>
    private byte RPC_SERVER_CAST;
    private byte RPC_SERVER_REEL;
    private byte RPC_CLIENT_CAST;
    private byte RPC_CLIENT_STATE;

    /// <summary>
    /// The server's value rules; on clients it is a copy set by ClientCast and ClientState, and
    /// Update reads it to choose between cast and reel.
    /// </summary>
    private FishingRodState state = FishingRodState.Idle;
    /// <summary>
    /// Set on the server in ServerCast and copied to clients; it is the spot of the wait and the
    /// place of the bite and miss sounds.
    /// </summary>
    private Vector3 castPoint;
    /// <summary>
    /// The area and catchable of the current bite, kept from OnServerCatchable until reel-in or a
    /// miss; null while nothing bites.
    /// </summary>
    private FishAreaScriptableObject bitingArea;
    private FishCatchableScriptableObject bitingCatchable;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_CAST = networkObject.RegisterRPC(ServerCast);
        RPC_SERVER_REEL = networkObject.RegisterRPC(ServerReel);
        // The client RPCs carry the server validate mask, since only the server sends them.
        RPC_CLIENT_CAST = networkObject.RegisterRPC(ClientCast, RPCValidateMask.Server);
        RPC_CLIENT_STATE = networkObject.RegisterRPC(ClientState, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Falls back to a child interact when none is set; without one no player can sit, and
        // Update returns at once.
        if (!actionInteract)
        {
            actionInteract = GetComponentInChildren<ActionEnterExitInteract>();
        }
        if (actionInteract)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
            actionInteract.onPlayerExited += OnPlayerExited;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Ends any wait FishingSystem still holds for this rod, so its callbacks do not reach a
        // destroyed rod.
        if (UnitySingleton<FishingSystem>.InstanceExists)
        {
            UnitySingleton<FishingSystem>.GetRawInstance().StopAwaitCatchable(this);
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        if (rodSound)
        {
            rodSound.PlayEnterRodSound();
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        if (rodSound)
        {
            rodSound.PlayExitRodSound();
        }
        // Leaving the seat resets the rod on the server, which also stops the wait and tells the
        // other peers.
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetState(FishingRodState.Idle);
        }
    }

    private void Update()
    {
        // Only the machine of the seated local player reads input; other peers and an empty seat
        // return here.
        PlayerController driver = actionInteract ? actionInteract.GetDriverController() : null;
        if (!driver || !driver.IsLocal() || networkObject == null)
        {
            return;
        }

        PlayerControllerInputManager inputManager = driver.GetPlayerControllerInputManager();
        Player player = inputManager ? inputManager.GetRewiredPlayer() : null;
        if (player == null || !player.GetButtonDown(castActionName))
        {
            return;
        }

        // One button: cast when idle, reel in otherwise.
        if (state == FishingRodState.Idle)
        {
            // The payload is the driver's network ID; GetSender reads it back and checks it
            // against the seat and the RPC sender.
            networkObject.SendRPC(RPC_SERVER_CAST, RPCRecievers.Server, driver.networkObject.GetNetworkID());
        }
        else
        {
            networkObject.SendRPC(RPC_SERVER_REEL, RPCRecievers.Server, driver.networkObject.GetNetworkID());
        }
    }

    private PlayerController GetSender(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the UInt32 ID that Update wrote.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the seated player's own machine may use the rod.
        if (!playerController || !actionInteract || actionInteract.GetDriverController() != playerController || playerController.networkObject.GetOwner() != info.sender)
        {
            return null;
        }
        return playerController;
    }

    private void ServerCast(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer() || state != FishingRodState.Idle || !GetSender(reader, info))
        {
            return;
        }

        // The forward is flattened so the line lands at the origin's height: an origin at (0,2,0)
        // facing +z and tilted 45° down, with castDistance 10, gives (0,2,10).
        Transform origin = castOriginTransform ? castOriginTransform : transform;
        Vector3 forward = origin.forward;
        forward.y = 0.0f;
        castPoint = origin.position + forward.normalized * castDistance;

        state = FishingRodState.Casting;
        // All includes the server, so its own ClientCast plays the animation and sound; the
        // server's state is left as set here.
        networkObject.SendRPC(RPC_CLIENT_CAST, RPCRecievers.All, castPoint);

        // Without an animation to call back, the line lands at once.
        if (!animator)
        {
            AnimationEvent_Casting();
        }
    }

    /// <summary>
    /// The cast animation has thrown the line (animation event, on every peer); the server starts
    /// waiting for a bite.
    /// </summary>
    public void AnimationEvent_Casting()
    {
        // The event fires on every peer, but only the server still in Casting acts; a repeat
        // event, or one after reel-in, is ignored.
        if (networkObject == null || !networkObject.IsServer() || state != FishingRodState.Casting)
        {
            return;
        }

        ServerSetState(FishingRodState.Waiting);
        // FishingSystem calls OnServerCatchable on a bite and OnServerMissed when a bite goes
        // unanswered.
        UnitySingleton<FishingSystem>.Instance.StartAwaitCatchable(this, castPoint, OnServerCatchable, OnServerMissed);
    }

    private void OnServerCatchable(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable)
    {
        // A bite that arrives after reel-in, or while a fish already bites, is dropped.
        if (state != FishingRodState.Waiting)
        {
            return;
        }

        bitingArea = fishArea;
        bitingCatchable = catchable;
        ServerSetState(FishingRodState.Biting);
    }

    private void OnServerMissed()
    {
        // Going back to Waiting keeps the line out; it is not Idle, so ServerSetState does not
        // stop the wait.
        if (state == FishingRodState.Biting)
        {
            bitingArea = null;
            bitingCatchable = null;
            ServerSetState(FishingRodState.Waiting);
        }
    }

    private void ServerReel(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        PlayerController playerController = GetSender(reader, info);
        // Reeling while Idle does nothing; from Casting, Waiting or Biting the rod always ends
        // Idle.
        if (!playerController || state == FishingRodState.Idle)
        {
            return;
        }

        // The wait stops before the catch, so no bite or miss callback lands mid-reel.
        UnitySingleton<FishingSystem>.Instance.StopAwaitCatchable(this);

        // Only a bite with a catchable yields a fish; reeling while Casting or Waiting just brings
        // the line back.
        if (state == FishingRodState.Biting && bitingCatchable)
        {
            ServerCatch(playerController, bitingArea, bitingCatchable);
        }

        bitingArea = null;
        bitingCatchable = null;
        // From Biting this plays the catch sound on every peer; from Casting or Waiting it plays
        // the return sound.
        ServerSetState(FishingRodState.Idle);
    }

    private void ServerCatch(PlayerController playerController, FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable)
    {
        Transform origin = castOriginTransform ? castOriginTransform : transform;
        // The spawn finishes through the callback, so the fish data and the event follow once the
        // fish exists at the rod's origin.
        NetworkPrefab.SpawnNetworkPrefab(catchable.GetDynamicPrefab(), networkBehaviour =>
        {
            FishingFish fish = networkBehaviour ? networkBehaviour.GetComponent<FishingFish>() : null;
            if (fish)
            {
                fish.SetData(fishArea, catchable);
            }
            // The player may be gone by the time the spawn finishes; the event is skipped then.
            if (playerController)
            {
                onServerFishCaught?.Invoke(playerController, fish);
            }
        }, origin.position, origin.rotation);

        // Only catchables that count as fish raise the mission count, and only for a player who is
        // local on the server's machine.
        if (catchable.IsAFish() && UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            WorldMissionFishing fishingMission = UnitySingleton<WorldMissionManager>.GetRawInstance().GetFirstMissionByType<WorldMissionFishing>();
            if (fishingMission && playerController.IsLocal())
            {
                fishingMission.IncrementCaughtCount(catchable.GetAssetid(), playerController);
            }
        }

        // The unlock prompt keeps the same rule: only a player local on the server's machine gets
        // it.
        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
        if (unlocker && playerController.IsLocal())
        {
            unlocker.PromptFishCaught(catchable);
        }
    }

    private void ServerSetState(FishingRodState state)
    {
        // The old state is kept before it is overwritten, so the RPC and the sound know the
        // transition.
        FishingRodState previous = this.state;
        this.state = state;
        if (state == FishingRodState.Idle)
        {
            UnitySingleton<FishingSystem>.Instance.StopAwaitCatchable(this);
        }
        // Sent to Others because the server plays its own sound on the next line; the cast point
        // travels along so clients hold the same spot.
        networkObject.SendRPC(RPC_CLIENT_STATE, RPCRecievers.Others, (byte)previous, (byte)state, castPoint);
        PlayStateSound(previous, state);
    }

    private void ClientCast(HawkNetReader reader, HawkRPCInfo info)
    {
        castPoint = reader.ReadVector3();
        if (!networkObject.IsServer())
        {
            // The server already set Casting in ServerCast.
            state = FishingRodState.Casting;
        }
        if (animator)
        {
            animator.SetTrigger(AnimatorCastID);
        }
        if (rodSound)
        {
            rodSound.PlayCastingSound();
        }
    }

    private void ClientState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The read order must match the write order in ServerSetState: previous state, new state,
        // cast point.
        FishingRodState previous = (FishingRodState)reader.ReadByte();
        state = (FishingRodState)reader.ReadByte();
        castPoint = reader.ReadVector3();
        PlayStateSound(previous, state);
    }

    private void PlayStateSound(FishingRodState previous, FishingRodState state)
    {
        if (!rodSound)
        {
            return;
        }

        // The branch order matters: any entry into Biting plays the bite sound, Biting to Waiting
        // is a miss, Biting to Idle a catch, and any other move into Idle a plain return; Casting
        // to Waiting plays nothing.
        if (state == FishingRodState.Biting)
        {
            rodSound.PlayFishBitingSound(castPoint);
        }
        else if (previous == FishingRodState.Biting && state == FishingRodState.Waiting)
        {
            rodSound.PlayMissFishSound(castPoint);
        }
        else if (previous == FishingRodState.Biting && state == FishingRodState.Idle)
        {
            rodSound.PlayStartCatchSound(castPoint);
        }
        else if (state == FishingRodState.Idle && previous != FishingRodState.Idle)
        {
            rodSound.PlayReturnSound();
        }
    }
}
