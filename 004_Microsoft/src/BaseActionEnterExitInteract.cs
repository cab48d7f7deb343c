/*
 * Networked base for enter/exit interactions that the server decides. RequestEnter or RequestExit
 * on a client sends the player's network ID to the server. The server RPC checks that the sender
 * owns that player and that the action isn't locked, then calls the virtual EnterAction or
 * ExitAction, or reports failure. ServerSuccessfullyEntered, ServerSuccessfullyExited and
 * ServerFailedRequest send a client RPC to the player's owner and to the server, and each side's
 * PlayerControllerInteractor is told the outcome. The lock flag is set on the server and broadcast
 * to all clients.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[DisallowMultipleComponent]
public abstract class BaseActionEnterExitInteract : HawkNetworkSubBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// RPC IDs assigned in RegisterRPCs; they are valid only after registration, before any SendRPC
    /// uses them.
    /// </summary>
    private byte RPC_SERVER_ENTER_ACTION;
    private byte RPC_SERVER_EXIT_ACTION;
    private byte RPC_CLIENT_SUCCESSFULLY_ENTERED;
    private byte RPC_CLIENT_SUCCESSFULLY_EXITED;
    private byte RPC_CLIENT_FAILED_REQUEST;
    private byte RPC_CLIENT_SET_LOCKED;
    
    /// <summary>
    /// Set on the server by SetLocked and on clients only through the ClientSetLocked RPC.
    /// </summary>
    protected bool bLocked = false;

    /// <summary>
    /// Runs OnSetup at most once; EnterAction and ExitAction call it, so subclass setup happens on
    /// first use.
    /// </summary>
    public void Setup()
    {
        if (bSetup)
            return;

        bSetup = true;
        OnSetup();
    }

    protected virtual void OnSetup()
    {

    }
    /// <summary>
    /// Extra condition checked by IsAvaliableToEnter together with the lock and the network object.
    /// </summary>
    public HawkFuncBool<PlayerController> isAllowedToInteract = new HawkFuncBool<PlayerController>();

    private bool bSetup = false;

    private string interactString;
    private WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Registers OnNetworkDestroy so subclasses can react when the network object is destroyed.
        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_ENTER_ACTION = networkObject.RegisterRPC(ServerRequestEnter);
        RPC_SERVER_EXIT_ACTION = networkObject.RegisterRPC(ServerRequestExit);
        RPC_CLIENT_SUCCESSFULLY_ENTERED = networkObject.RegisterRPC(ClientSuccessfullyEntered);
        RPC_CLIENT_SUCCESSFULLY_EXITED = networkObject.RegisterRPC(ClientSuccessfullyExited);
        RPC_CLIENT_FAILED_REQUEST = networkObject.RegisterRPC(ClientFailedRequest);
        RPC_CLIENT_SET_LOCKED = networkObject.RegisterRPC(ClientSetLocked);
    }
    
    /// <summary>
    /// Server-side entry point, reached only after the ownership and lock checks pass; the base
    /// only makes sure Setup has run.
    /// </summary>
    protected virtual void EnterAction(PlayerController playerController, bool bInformPlayer = true)
    {
        Setup();
    }

    protected virtual void ExitAction(PlayerController playerController, bool bInformPlayer = true)
    {
        Setup();
    }

    protected virtual void OnNetworkDestroy(HawkNetworkObject networkObject)
    {

    }
    
    #region IState Interface
    
    /// <summary>
    /// Does nothing for a missing player or before the network object is set; the server decides
    /// the outcome.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        if (!playerController)
            return;
     
        if (networkObject != null)
            networkObject.SendRPC(RPC_SERVER_ENTER_ACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    public void RequestExit(PlayerController playerController)
    {
        if (!playerController)
            return;
        
        if (networkObject != null)
            networkObject.SendRPC(RPC_SERVER_EXIT_ACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }
    
    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
        if (!playerController)
            return;

        // Only the server confirms. The RPC goes to the player's owner and separately to the
        // server, so both run ClientSuccessfullyEntered and update their interactor.
        if (networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_ENTERED, playerController.networkObject.GetOwner(),
                playerController.networkObject.GetNetworkID());
            
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_ENTERED, RPCRecievers.Server,
                playerController.networkObject.GetNetworkID());
        }
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
        if (!playerController)
            return;
        
        // Same two-target pattern as the entry confirmation, for leaving the action.
        if (networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_EXITED, playerController.networkObject.GetOwner(),
                playerController.networkObject.GetNetworkID());
            
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_EXITED, RPCRecievers.Server,
                playerController.networkObject.GetNetworkID());
        }
    }
    
    public void ServerFailedRequest(PlayerController playerController)
    {
        if (!playerController)
            return;
        
        // Same two-target pattern again; the server RPCs below use it when the action is locked.
        if (networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_FAILED_REQUEST, playerController.networkObject.GetOwner(),
                playerController.networkObject.GetNetworkID());
            
            networkObject.SendRPC(RPC_CLIENT_FAILED_REQUEST, RPCRecievers.Server,
                playerController.networkObject.GetNetworkID());
        }
    }
    #endregion

    #region Unity Events
    protected virtual void OnDestroy()
    {

    }


    #endregion

    #region Server RPCs

    // Runs on the server and block clients from bypassing requests to play enter actions that they don't need
    private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // Holds the player controller for the network ID sent by the client.
        PlayerController uIDDoor =
            GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Ignores unknown players and players not owned by the sender, so a client cannot act for
        // another player.
        if (!uIDDoor || uIDDoor.networkObject.GetOwner() != info.sender)
            return;

        // IsLocked is virtual, so subclasses can lock per player; a locked action answers with
        // ServerFailedRequest instead of entering.
        if(IsLocked(uIDDoor))
        {
            ServerFailedRequest(uIDDoor);
            return;
        }

        EnterAction(uIDDoor);
    }

    // Runs on the server and block clients from bypassing requests to play entry actions that they don't need
    private void ServerRequestExit(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController uIDDoor =
            GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Same ownership and lock checks as entry, so a locked action also refuses exits.
        if (!uIDDoor || uIDDoor.networkObject.GetOwner() != info.sender)
            return;

        if (IsLocked(uIDDoor))
        {
            ServerFailedRequest(uIDDoor);
            return;
        }

        ExitAction(uIDDoor);
    }

    #endregion

    #region Client RPCs

    // Runs on the client once it finished exiting the action
    private void ClientSuccessfullyExited(HawkNetReader reader, HawkRPCInfo info)
    {
        // Unknown network IDs or a missing interactor are ignored.
        PlayerController actor = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (actor) {
            PlayerControllerInteractor playerControllerInteractor = actor.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.OnExitedAction(this);
            }
        }
    }

    // Runs on the client once it finished entering the action
    private void ClientSuccessfullyEntered(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController actor = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (actor) {
            PlayerControllerInteractor playerControllerInteractor = actor.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.OnEnteredAction(this);
            }
        }
    }
    
    private void ClientFailedRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController actor = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (actor) {
            PlayerControllerInteractor playerControllerInteractor = actor.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.OnFailedActionRequest(this);
            }
        }
    }

    private void ClientSetLocked(HawkNetReader reader, HawkRPCInfo info)
    {
        // Overwrites the local copy with the value broadcast by SetLocked.
        bLocked = reader.ReadBoolean();
    }
    #endregion

    #region IInteractAction Interface

    public virtual bool IsAvaliableToEnter(PlayerController playerController)
    {
        // Unavailable while locked, when the extra condition returns false, or before the network
        // object is set.
        return !bLocked && isAllowedToInteract.Invoke(playerController) && networkObject != null;
    }
    
    public virtual string GetInteractString(PlayerController playerController)
    {
        // The localized text is fetched once and cached; an empty result is looked up again.
        if (string.IsNullOrEmpty(interactString)) {
            interactString = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Action_Interact");
        }

        return interactString;
    }

    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    /// <summary>
    /// Only the server changes the lock: it updates its own copy and then broadcasts the value.
    /// Calls on a client or before the network object exists do nothing.
    /// </summary>
    public void SetLocked(bool bLocked)
    {
        if (networkObject == null)
            return;
        
        if (networkObject.IsServer()) {
            this.bLocked = bLocked;
            networkObject.SendRPC(RPC_CLIENT_SET_LOCKED, true, RPCRecievers.All, bLocked);
        }
    }

    public virtual bool IsLocked(PlayerController playerController)
    {
        return bLocked;
    }

    #endregion

    /// <summary>
    /// Base value is 0; subclasses override it.
    /// </summary>
    public virtual int GetOrderID()
    {
        return 0;
    }
}
