/*
 * Networked lever that toggles when a player interacts through the linked ActionInteractBasic. The
 * interaction becomes a request to the server, which checks IsAllowedToInteract and broadcasts the
 * flipped state to every peer. Each peer plays the pulled or unpulled clip, and commits
 * bLeverPulled and fires its events only when the clip's animation event arrives. In between,
 * bAnimating blocks further interaction, and the handle material and the two GameObject groups
 * show whether the lever can be used right now.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public delegate void ActionInteractLeverPulledCallback(bool bPulled);
public class ActionInteractLever : HawkNetworkBehaviour
{
    [SerializeField]
    private ActionInteractBasic actionInteractBasic;

    /// <summary>
    /// When false, a lever that is already pulled refuses interaction, so players can pull it but
    /// not push it back.
    /// </summary>
    [SerializeField]
    private bool bIsAllowedToPullLeverWhenAlreadyPulled = true;
    [SerializeField]
    private bool bLeverPulled = false;
    [SerializeField]
    private bool bInteractable = true;

    [SerializeField]
    private Animation animation;
    [SerializeField]
    private AnimationClip pulledClip;
    [SerializeField]
    private AnimationClip unpulledClip;

    [SerializeField]
    private Material interactableMaterial;
    [SerializeField]
    private Material nonInteractableMaterial;

    [SerializeField]
    private GameObject[] interactableGameObjects;
    [SerializeField]
    private GameObject[] nonInteractableGameObjects;

    [SerializeField]
    private MeshRenderer handleRenderer;

    /// <summary>
    /// Extra condition that other components can add; IsAllowedToInteract refuses whenever it
    /// returns false.
    /// </summary>
    public HawkFuncBool isAllowedToInteract = new HawkFuncBool();
    private bool bAnimating = false;

    public ActionInteractLeverCallback onLeverPulledChanged;
    public UnityEvent onLeverPulled;
    public UnityEvent onLeverUnpulled;
    /// <summary>
    /// Last state received over the network, updated as soon as the RPC arrives, while bLeverPulled
    /// changes only once the animation finishes. Comparing against this field keeps a repeated RPC
    /// with the same value from restarting the animation.
    /// </summary>
    private bool bPreLeverPulled = false;

    //RPC
    private byte RPC_CLIENT_SET_LEVER_PULLED;
    private byte RPC_SERVER_INTERACT;
    private byte RPC_CLIENT_SET_INTERACTABLE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_LEVER_PULLED = networkObject.RegisterRPC(ClientSetLeverPulled, RPCValidateMask.Server);
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
        RPC_CLIENT_SET_INTERACTABLE = networkObject.RegisterRPC(ClientSetInteractable, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionInteractBasic.onInteract += OnInteract;
        // ActionInteractBasic's own check now also runs through this lever's rules.
        actionInteractBasic.isAllowedToInteract.AddCallback(IsAllowedToInteract);

        // Seeds the comparison so that an RPC carrying the serialized starting state plays no
        // animation.
        bPreLeverPulled = bLeverPulled;
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        // Runs after start-up so the first visuals reflect the full set of checks, including the
        // presence of networkObject.
        SetRendererInteractable(IsAllowedToInteract());
    }

    private void OnInteract(PlayerController controller)
    {
        if (networkObject == null)
            return;

        // Clients never toggle locally; the server decides and broadcasts the result.
        networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server);
    }
    private void OnLeverChanged(bool bPulled)
    {
        bAnimating = true;
        if (animation)
        {
            animation.PlayQueued(bPulled ? pulledClip.name : unpulledClip.name);
        }
        // Shows the non-interactable look for the whole animation; the animation event restores
        // the real state.
        SetRendererInteractable(false);
        if (!animation)
        {
            // With no animation component there are no events, so commit the state now.
            if (bPulled)
                AnimationEvent_OnLeverPulled();
            else
                AnimationEvent_OnLeverUnpulled();
        }
    }

    /// <summary>
    /// Called by an animation event at the end of the pulled clip, or directly from OnLeverChanged
    /// when there is no Animation component.
    /// </summary>
    private void AnimationEvent_OnLeverPulled()
    {
        bAnimating = false;
        bLeverPulled = true;

        onLeverPulled?.Invoke();
        onLeverPulledChanged?.Invoke(true);

        SetRendererInteractable(IsAllowedToInteract());
    }
    private void AnimationEvent_OnLeverUnpulled()
    {
        bAnimating = false;
        bLeverPulled = false;

        onLeverUnpulled?.Invoke();
        onLeverPulledChanged?.Invoke(false);

        SetRendererInteractable(IsAllowedToInteract());
    }

    public void ServerSetInteractable(bool bInteractable)
    {
        // Compares against the local field, which changes only when the broadcast arrives, so a
        // call with the current value sends nothing.
        if (this.bInteractable == bInteractable)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_SET_INTERACTABLE, true, RPCRecievers.All, bInteractable);
    }

    public void ServerSetLeverPulled(bool bPulled)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // No equality check here, because ClientSetLeverPulled ignores a value that matches the
        // last one received.
        networkObject.SendRPC(RPC_CLIENT_SET_LEVER_PULLED, true, RPCRecievers.All, bPulled);
    }

    private void SetRendererInteractable(bool bInteractable)
    {
        handleRenderer.sharedMaterial = bInteractable ?  interactableMaterial : nonInteractableMaterial;

        if (interactableGameObjects != null)
        {
            foreach (var interactableGameObject in interactableGameObjects)
            {
                interactableGameObject.SetActive(bInteractable);
            }
        }

        if (nonInteractableGameObjects != null)
        {
            foreach (var nonInteractableGameObject in nonInteractableGameObjects)
            {
                nonInteractableGameObject.SetActive(!bInteractable);
            }
        }
    }

    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!IsAllowedToInteract())
            return;

        // Sends the opposite of the committed state. For example, with bLeverPulled false every
        // peer receives true and animates to pulled.
        networkObject.SendRPC(RPC_CLIENT_SET_LEVER_PULLED, true, RPCRecievers.All, !bLeverPulled);
    }

    private void ClientSetLeverPulled(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bPulled = reader.ReadBoolean();

        if (bPreLeverPulled != bPulled)
        {
            bPreLeverPulled = bPulled;
            OnLeverChanged(bPulled);
        }
    }

    private void ClientSetInteractable(HawkNetReader reader, HawkRPCInfo info)
    {
        bInteractable = reader.ReadBoolean();

        SetRendererInteractable(bInteractable);
    }

    private bool IsAllowedToInteract(PlayerController controller)
    {
        return IsAllowedToInteract();
    }

    private bool IsAllowedToInteract()
    {
        if (bAnimating)
            return false;

        // Refuses only when the option is off and the lever is already pulled; an unpulled lever
        // passes this check either way.
        if (!bIsAllowedToPullLeverWhenAlreadyPulled && bLeverPulled)
            return false;

        if (networkObject == null)
            return false;

        if (!bInteractable)
            return false;

        if (!isAllowedToInteract.Invoke())
            return false;

        return true;
    }

    public bool IsLeverPulled()
    {
        return bLeverPulled;
    }
}
