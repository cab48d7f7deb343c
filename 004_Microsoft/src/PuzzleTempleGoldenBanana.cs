/*
 * Runs a golden banana that players use to reward those standing in an area, and that resets after
 * a delay. An interaction on any peer sends ServerInteract to the server. While the banana is in
 * use the server ignores it; otherwise the server tells all peers to play the use animation and
 * give rewards, and starts a single reset timer. When the timer ends, all peers are told to reset,
 * which plays the reset animation and clears bUsed. Only ClientUse sets bUsed, on every peer, so
 * the peers agree once that RPC arrives.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;

public class PuzzleTempleGoldenBanana : HawkNetworkBehaviour
{
    //In the editor:
    [SerializeField]
    private float resetTimeSeconds = 30.0f;
    [SerializeField]
    private Animation animation = null;
    [SerializeField]
    private AnimationClip useClip = null;
    [SerializeField]
    private AnimationClip resetClip = null;
    [SerializeField]
    private WobblyPlayerCharacterTrigger rewardPlayersInArea = null;
    [SerializeField]
    private RewardData[] rewards = null;
    [SerializeField]
    private ActionInteractBasic interactBasic = null;

    //Rpcs
    private byte RPC_CLIENT_USE;
    private byte RPC_CLIENT_RESET;
    private byte RPC_SERVER_INTERACT;
    //Runtime:
    private bool bUsed;
    /// <summary>
    /// Non-null while a reset timer runs, so repeated uses never start a second timer.
    /// </summary>
    private Coroutine resetCoroutine;
    /// <summary>
    /// Time of this peer's own last interaction; IsAllowedToInteract blocks another one for one
    /// second after it.
    /// </summary>
    private float timeSinceLastInteract;

    #region 

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The two client RPCs take the Server validate mask. ServerInteract has none because
        // clients send it, so it checks IsServer itself.
        RPC_CLIENT_USE = networkObject.RegisterRPC(ClientUse, RPCValidateMask.Server);
        RPC_CLIENT_RESET = networkObject.RegisterRPC(ClientReset, RPCValidateMask.Server);
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //hook into interaction and interact predicate
        interactBasic.onInteract += OnInteract;
        // interactBasic must be assigned in the editor, since both hooks are added to it here
        // without a null check.
        interactBasic.isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }

    private void OnInteract(PlayerController controller)
    {
        //used to prevent spam
        timeSinceLastInteract = Time.time;

        networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server);
    }

    #endregion

    #region RPC

    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            //must be server :)
            return;
        }

        // bUsed is set by ClientUse, which also reaches the server because that RPC goes to All.
        if (bUsed)
        {
            //used already, can't use again until timer is up
            return;
        }

        //play use anim
        networkObject.SendRPC(RPC_CLIENT_USE, RPCRecievers.All);

        //start timer for reset
        if(resetCoroutine == null)
        {
            resetCoroutine = StartCoroutine(ResetCoroutine());
        }
    }

    private void ClientUse(HawkNetReader reader, HawkRPCInfo info)
    {
        //start use anim
        bUsed = true;
        if (animation && useClip)
        {
            animation.Play(useClip.name);
        }

        //reward players in area (if player just collected the banana)
        if (rewardPlayersInArea != null)
        {
            // Each peer rewards only the local players that its trigger reports in the area.
            foreach (PlayerCharacter playerInArea in rewardPlayersInArea.GetOverlappingLocalPlayers())
            {
                if (playerInArea && playerInArea.GetPlayerController())
                {
                    foreach (RewardData reward in rewards)
                    {
                        // Only rewards that implement IRewardLocal are applied; any other reward
                        // is skipped without notice.
                        IRewardLocal rewardLocal = reward as IRewardLocal;
                        if (rewardLocal != null)
                        {
                            rewardLocal.RewardLocal(playerInArea.GetPlayerController());
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server-only coroutine, started from ServerInteract. With resetTimeSeconds at 30, a use at t
    /// = 100 resets at about t = 130. Clearing resetCoroutine after the send lets the next use
    /// start a new timer.
    /// </summary>
    private IEnumerator ResetCoroutine()
    {
        //wait a bit
        yield return new WaitForSeconds(resetTimeSeconds);

        //reset use state
        networkObject.SendRPC(RPC_CLIENT_RESET, RPCRecievers.All);

        //reset coroutine variable
        resetCoroutine = null;
    }

    private void ClientReset(HawkNetReader reader, HawkRPCInfo info)
    {
        //start reset anim
        if (animation && resetClip)
        {
            animation.Play(resetClip.name);
        }

        //not being used
        bUsed = false;
    }

    #endregion

    #region 

    private bool IsAllowedToInteract(PlayerController controller)
    {
        // Needs both conditions: not in use, and more than one second since this peer's last
        // interaction. An interaction at t = 10 blocks the next until just after t = 11.
        return !bUsed && Time.time - timeSinceLastInteract > 1.0f;
    }

    #endregion
}
