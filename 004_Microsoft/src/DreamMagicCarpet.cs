/*
 * Drives a rideable carpet whose seats, evacuation, movement sync and music sting are controlled
 * by server-only calls. While physics interpolation runs, a server coroutine moves the carpet's
 * Rigidbody onto a target transform each fixed step. Clients turn off their animator. Player enter
 * and exit events set the animator's bHasPlayers flag, and on the server each entry restarts the
 * interpolation loop. The sting RPC goes to every receiver but plays only for a local player
 * seated on the carpet, and at most once per client.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(HawkTransformSync))]
public class DreamMagicCarpet : HawkNetworkBehaviour
{
    [SerializeField, FMODUnity.EventRef] private string oneTimeStinger = "event:/Music/Stings/DreamMission_MagicCarpetRide_Sting";
    [SerializeField] private ActionEnterExitInteract actionEnterExitInteract;
    [SerializeField] private Animator animator;
    [SerializeField] private Rigidbody carpetRigidbody;
    [SerializeField] private Transform carpetTarget;

    private HawkTransformSync transformSync;
    private Coroutine serverPhysicsInterpolationCoroutine;
    /// <summary>
    /// Set once the sting has played here; later sting RPCs are then ignored for this object's
    /// lifetime.
    /// </summary>
    private bool bPlayedStingerLocally = false;

    private byte RPC_CLIENT_PLAY_STINGER;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_STINGER = networkObject.RegisterRPC(ClientPlayStinger, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        transformSync = GetComponentInChildren<HawkTransformSync>();
        // Sync starts off until ServerStartPhysicsInterpolation switches it on.
        transformSync.SetSyncEnabled(false);

        actionEnterExitInteract.onPlayerEntered += OnPlayerEntered;
        actionEnterExitInteract.onPlayerExited += OnPlayerExited;

        if (!networkObject.IsServer())
        {
            animator.enabled = false;
        }
    }

    public void ServerLockSeats()
    {
        // Each Server method returns early on clients and before the network object exists.
        if (networkObject == null || !networkObject.IsServer())
            return;

        actionEnterExitInteract.SetLocked(true);
    }

    public void ServerUnlockSeats()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        actionEnterExitInteract.SetLocked(false);
    }

    public void ServerKickPlayersFromCarpet()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        StartCoroutine(DelayedKickPlayers());
    }

    private System.Collections.IEnumerator DelayedKickPlayers()
    {
        // Evacuation waits one physics step; the null check covers the interact being destroyed in
        // the meantime.
        yield return new WaitForFixedUpdate();

        if (actionEnterExitInteract)
            actionEnterExitInteract.EvacuateAll();
    }

    public void ServerTriggerSting()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_STINGER, RPCRecievers.All);
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        animator.SetBool("bHasPlayers", true);

        // Stopping any running loop first ensures only one coroutine drives the Rigidbody.
        if (networkObject.IsServer())
        {
            if (serverPhysicsInterpolationCoroutine != null)
                StopCoroutine(serverPhysicsInterpolationCoroutine);
            serverPhysicsInterpolationCoroutine = StartCoroutine(ServerPhysicsInterpolation());
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        // The flag clears only when the last rider has left.
        if(actionEnterExitInteract.GetControllersInVehicleCount() == 0)
        {
            if (animator)
                animator.SetBool("bHasPlayers", false);
        }
    }

    public void ServerStartPhysicsInterpolation()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        transformSync.SetSyncEnabled(true);

        if (serverPhysicsInterpolationCoroutine != null)
            StopCoroutine(serverPhysicsInterpolationCoroutine);

        serverPhysicsInterpolationCoroutine = StartCoroutine(ServerPhysicsInterpolation());
    }

    public void ServerStopPhysicsInterpolation()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        transformSync.SetSyncEnabled(false);

        if (serverPhysicsInterpolationCoroutine != null)
        {
            StopCoroutine(serverPhysicsInterpolationCoroutine);
            serverPhysicsInterpolationCoroutine = null;
        }
    }

    private System.Collections.IEnumerator ServerPhysicsInterpolation()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return waitForFixedUpdate;

            // The Rigidbody matches the target's pose exactly once per fixed step.
            carpetRigidbody.MovePosition(carpetTarget.position);
            carpetRigidbody.MoveRotation(carpetTarget.rotation);
        }
    }

    private void ClientPlayStinger(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bPlayedStingerLocally)
            return;

        // Each rider in the vehicle info is cast to PlayerController and checked for being the
        // local player.
        List<PlayerControllerMessage> messages = actionEnterExitInteract.GetVehicleInfo().GetControllersInVehicle();

        bool bPlayerInCarpet = false;
        foreach(var message in messages)
        {
            PlayerController playerController = (PlayerController)message;
            if(playerController && playerController.IsLocal())
            {
                bPlayerInCarpet = true;
                break;
            }
        }

        if(bPlayerInCarpet)
        {
            bPlayedStingerLocally = true;
            // The flag is set even when no event path is configured, so the rider check is not
            // repeated.
            if (!string.IsNullOrEmpty(oneTimeStinger))
                FMODUnity.RuntimeManager.PlayOneShot(oneTimeStinger, default);
        }
    }
}
