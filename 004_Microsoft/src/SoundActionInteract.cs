/*
 * Plays a one-shot FMOD sound on every peer when a player interacts with this object. RequestEnter
 * sends a request RPC to the server. The server's handler broadcasts a client RPC to all
 * receivers, and each receiver plays the sound at the object's position. In the same call,
 * RequestEnter reports a failed action request to the player's interactor, whether or not the RPC
 * could be sent.
 */
using System;
using HawkNetworking;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.SmartFormat.Core.Settings;
using FMODUnity;

[DisallowMultipleComponent]
public class SoundActionInteract : HawkNetworkSubBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// A null or empty path makes Interact_Internal skip playback entirely.
    /// </summary>
    [SerializeField] [EventRef] private string interactSound = "event:/Objects/Objects_DrumKit";
    
    /// <summary>
    /// Ids are assigned by RegisterRPCs and must be set before RequestEnter or
    /// ServerRequestInteract can send with them.
    /// </summary>
    private byte RPC_CLIENT_INTERACT;
    private byte RPC_SERVER_REQUEST_INTERACT;
    
	public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_SERVER_REQUEST_INTERACT = networkObject.RegisterRPC(ServerRequestInteract);
        RPC_CLIENT_INTERACT = networkObject.RegisterRPC(ClientInteract);
    }
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
    
    #region Interact_Internal

    private void Interact_Internal()
    {
        if (!string.IsNullOrEmpty(interactSound))
        {
            RuntimeManager.PlayOneShot(interactSound, transform.position);
        }
    }

    #endregion

    #region Overrides - IActionEnterExitInteract
	
    public void RequestEnter(PlayerController playerController)
    {
	    //Tell the server to try to interact
	    if (networkObject != null)
	    {
		    // Only the server receives this; it then fans the interaction out to all peers from
		    // ServerRequestInteract.
		    networkObject.SendRPC(RPC_SERVER_REQUEST_INTERACT, RPCRecievers.Server);
	    }
	    
	    PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
	    if (playerControllerInteractor)
	    {
		    // Runs even when networkObject is null, so the interactor is always told the request
		    // failed.
		    playerControllerInteractor.OnFailedActionRequest(this);
	    }
    }
    
    public void RequestExit(PlayerController playerController)
    {
        
    }
    
    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
        
    }
    
    public void ServerSuccessfullyExited(PlayerController playerController)
    {
        
    }
    
    public void ServerFailedRequest(PlayerController playerController)
    {
        
    }
    
    public bool IsAvaliableToEnter(PlayerController playerController)
    {
        return true;
    }
    
    public string GetInteractString(PlayerController playerController)
    {
	    //Lazy load this
	    if (string.IsNullOrEmpty(interactString))
	    {
		    // The result is cached in interactString. If the lookup returns an empty string, it is
		    // queried again on every call.
		    interactString = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Action_Interact");
	    }
	    return interactString;
    }
    
    public bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }
    
    public virtual int GetOrderID()
    {
	    return 0;
    }
    private string interactString;

    #endregion

    #region RPC Receives

    private void ClientInteract(HawkNetReader reader, HawkRPCInfo info)
    {
	    Interact_Internal();
    }
    
    private void ServerRequestInteract(HawkNetReader reader, HawkRPCInfo info)
    {
	    // No payload is written; every receiver just runs ClientInteract, which plays the sound
	    // locally.
	    networkObject.SendRPC(RPC_CLIENT_INTERACT, RPCRecievers.All);
    }

    #endregion
    
}
