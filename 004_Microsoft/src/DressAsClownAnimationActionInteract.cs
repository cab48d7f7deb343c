/*
 * Lets a player interaction trigger a one-time animation shared over the network, then sets a
 * mission variable for local players in a room once the animation ends. Interacting sends a
 * request to the server, which broadcasts a buffered play RPC and plays the animation itself.
 * bPlayed keeps each machine from playing twice and makes the action unavailable afterward. The
 * animation event marks completion, and both that event and any later local room entry apply the
 * variable, but only while local players are in the room.
 */
using HawkNetworking;
using UnityEngine;

public class DressAsClownAnimationActionInteract : ActionInteract, IHawkNetworkSubBehaviour
{
    private byte RPC_SERVER_REQUEST_PLAY;
    private byte RPC_CLIENT_PLAY;

    [SerializeField] private Animator animator;
    [SerializeField] private string triggerName = "tTrigger";
    [SerializeField] private WobblyPlayerCharacterTrigger roomTrigger;
    [SerializeField] private MissionCommonVarSetter missionVarSet;

    private HawkNetworkObject networkObject;
    /// <summary>
    /// Set once the animation starts on this machine and never cleared.
    /// </summary>
    private bool bPlayed;
    /// <summary>
    /// Set by the animation event, so a local player who enters the room later still gets the
    /// mission variable applied.
    /// </summary>
    private bool bAnimationComplete;

    #region Network
    public void NetworkPost(HawkNetworkObject networkObject)
    {

    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        roomTrigger.onLocalPlayerEnter += OnLocalPlayerEnteredRoom;
    }

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_REQUEST_PLAY = networkObject.RegisterRPC(ServerRequestPlay);
        RPC_CLIENT_PLAY = networkObject.RegisterRPC(ClientPlay);
    }
    #endregion

    protected override void OnInteract(PlayerController playerController)
    {
        //Send event to the server to request us!
        networkObject.SendRPC(RPC_SERVER_REQUEST_PLAY, RPCRecievers.Server);
    }

    #region Anim Events
    public void AnimationEvent_FinishedPlaying()
    {
        bAnimationComplete = true;

        //Call this when animation is complete
        CheckMission();
    }
    #endregion

    #region Mission
    private void OnLocalPlayerEnteredRoom(PlayerCharacter playerCharacter)
    {
        if (bAnimationComplete)
        {
            //Call this when animation is complete
            CheckMission();
        }
    }
    #endregion

    #region HawkNetwork
    //SERVER
    private void ServerPlayAnimation()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bPlayed)
        {
            return;
        }

        //Tell the clients to play anim
        networkObject.SendRPC(RPC_CLIENT_PLAY, true, RPCRecievers.AllBuffered);

        // The server plays the animation here directly, because ClientPlay returns early on the
        // server.
        PlayAnimation_Internal();
    }

    //COMMON
    private void PlayAnimation_Internal()
    {
        if (bPlayed)
        {
            return;
        }

        bPlayed = true;

        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
    }
    //SERVER
    private void ServerRequestPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bPlayed)
        {
            return;
        }

        ServerPlayAnimation();
    }
    //CLIENT
    private void ClientPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already played through ServerPlayAnimation, so the RPC is ignored there.
        if (networkObject.IsServer())
        {
            return;
        }

        PlayAnimation_Internal();
    }
    #endregion

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        // Unavailable once played, or before NetworkStart has stored networkObject, which
        // OnInteract needs to send its request.
        return base.IsAvaliableToEnter(playerController) && !bPlayed && networkObject != null;
    }

    #region Mission
    private void CheckMission()
    {
        // Applied only if a local player is inside the room at this moment.
        if (roomTrigger.ContainsLocalPlayers())
        {
            missionVarSet.Apply();
        }
    }
    #endregion
}
