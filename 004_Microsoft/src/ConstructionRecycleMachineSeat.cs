/*
 * Plays the seat's one-bay and two-bay chair-move sounds on every peer. A server-side call
 * broadcasts an RPC, and each receiver plays a one-shot attached to the seat object so the sound
 * follows it.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class ConstructionRecycleMachineSeat : HawkNetworkBehaviour {
    [SerializeField][EventRef] private string chair1Sound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_ChairMove_OneBay";
    [SerializeField][EventRef] private string chair2Sound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_ChairMove_TwoBay";

    private byte RPC_CLIENT_PLAY_CHAIR1_SOUND;
    private byte RPC_CLIENT_PLAY_CHAIR2_SOUND;

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_CHAIR1_SOUND = networkObject.RegisterRPC(ClientPlayChair1Sound);
        RPC_CLIENT_PLAY_CHAIR2_SOUND = networkObject.RegisterRPC(ClientPlayChair2Sound);
    }

    /// <summary>
    /// Does nothing off the server or before a network object exists. RPCRecievers.All includes the
    /// server, so the host hears the sound too.
    /// </summary>
    public void ServerPlayChair1Sound() {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_PLAY_CHAIR1_SOUND, RPCRecievers.All);
    }

    public void ServerPlayChair2Sound() {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_PLAY_CHAIR2_SOUND, RPCRecievers.All);
    }

    private void ClientPlayChair1Sound(HawkNetReader reader, HawkRPCInfo info) {
        // An empty event path plays nothing.
        if (!string.IsNullOrEmpty(chair1Sound)) {
            RuntimeManager.PlayOneShotAttached(chair1Sound, gameObject);
        }
    }

    private void ClientPlayChair2Sound(HawkNetReader reader, HawkRPCInfo info) {
        if (!string.IsNullOrEmpty(chair2Sound)) {
            RuntimeManager.PlayOneShotAttached(chair2Sound, gameObject);
        }
    }


}
