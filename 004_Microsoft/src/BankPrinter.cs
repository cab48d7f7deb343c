/*
 * Runs a printer that players switch on and that an NPC switches back off. An interaction sends a
 * request to the server, and the server broadcasts a buffered "on" state, so late joiners see it
 * too. Each peer's ClientSetOn toggles the enabled object and the animator flag. When an NPC
 * reaches the printer's navigation node, a coroutine plays an animation on it, waits timeTillFixed
 * seconds and turns the printer off on the server. Whether the printer is on is read from
 * enableWhenOn being active in the hierarchy, not from a separate field.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BankPrinter : HawkNetworkBehaviour {

    private byte RPC_CLIENT_SET_ON;
    private byte RPC_SERVER_INTERACT;

    [SerializeField]
    private float timeTillFixed = 5f;

    [SerializeField]
    private ActionInteractBasic actionInteract;
    [SerializeField]
    private GameObject enableWhenOn;
    [SerializeField]
    private Animator animator;

    [SerializeField]
    private NPCNavigationNode printerNode;
    [SerializeField]
    private NPCAnimation animationOnReached;

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        this.RPC_SERVER_INTERACT = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerInteract));
        this.RPC_CLIENT_SET_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetOn));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        // Every peer starts off. A buffered "on" RPC that is replayed later switches it back on.
        this.enableWhenOn.SetActive(false);


        this.actionInteract.onInteract += this.OnInteract;
        // Interaction is offered only while the printer is off. This stops repeated presses from
        // resending "on".
        this.actionInteract.isAllowedToInteract.AddCallback(this.IsAllowedToInteract);

        this.printerNode.AddReachedNodeCallback(this.OnReachedPrinterNode);
    }

    private void OnReachedPrinterNode(NPCNavigationNodeBase nodeBase, PlayerNPCNavigation navigation) {
        this.StartCoroutine(this.TurnBackOff(navigation));
    }

    private void OnInteract(PlayerController controller) {
        this.networkObject.SendRPC(this.RPC_SERVER_INTERACT, RPCRecievers.Server, new object[0]);
    }

    private void ServerTurnOff() {
        if(this.networkObject == null || !this.networkObject.IsServer())
            return;

        // Does nothing if the printer is already off. ClearBuffered drops the buffered "on", so
        // players who join afterwards don't see a printer that has already been fixed.
        if(this.enableWhenOn && this.enableWhenOn.activeInHierarchy) {
            this.networkObject.SendRPC(this.RPC_CLIENT_SET_ON, RPCRecievers.All, new object[] { false });
            this.networkObject.ClearBuffered(this.RPC_CLIENT_SET_ON);
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info) {
        bool on = reader.ReadBoolean();

        if(this.enableWhenOn) {
            this.enableWhenOn.SetActive(on);
        }

        if(this.animator) {
            // Mirrors the state into the animator's bOn parameter, so visuals follow the same RPC.
            this.animator.SetBool("bOn", on);
        }
    }

    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info) {
        if(this.enableWhenOn) {
            // The server reads its own copy of the state, which it received through the buffered
            // RPC.
            bool isActive = this.enableWhenOn.activeInHierarchy;
            if(!isActive) {
                isActive = true;
                // Buffered so late joiners also see the printer on; the server gets it too, so it
                // can turn the printer back off.
                this.networkObject.SendRPC(this.RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, new object[] { isActive });
            }
        }
    }

    private IEnumerator TurnBackOff(PlayerNPCNavigation navigation) {
        yield return new WaitForSeconds(0.25f);
        // The NPC animation is set only if the navigating object has a PlayerNPCController. The
        // turn-off still happens without one.
        PlayerNPCController controller = navigation.GetComponent<PlayerNPCController>();

        if(controller) {
            controller.SetAnimation(this.animationOnReached);
        }

        yield return new WaitForSeconds(this.timeTillFixed);
        // Runs on whichever peer got the reached-node callback. ServerTurnOff returns early
        // everywhere but the server.
        this.ServerTurnOff();
    }

    private bool IsAllowedToInteract(PlayerController controller) {
        return !this.enableWhenOn.activeInHierarchy && this.networkObject != null;
    }
}
