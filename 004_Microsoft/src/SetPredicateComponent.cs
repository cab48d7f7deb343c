/*
 * Holds a boolean that the server sets and clients receive by RPC. Awake finds a
 * HawkNetworkBehaviour on this object or a parent and hooks RPC registration and network start.
 * SetTrue works only after NetworkStart has stored the network object, and only on the server. The
 * server applies the value locally and then sends it to all receivers.
 */
using HawkNetworking;
using UnityEngine;

public class SetPredicateComponent : PredicateComponent
{
    private byte RPC_CLIENT_SET_TRUE;

    [SerializeField]
    private bool bIsTrue;

    private HawkNetworkObject networkObject;

    private void Awake()
    {
        var networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_TRUE = networkObject.RegisterRPC(ClientSetTrue);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void ClientSetTrue(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already set its value in SetTrue, so it ignores its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        SetTrue_Internal(reader.ReadBoolean());
    }

    public void SetTrue(bool bIsTrue, bool bReplicate = true)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetTrue_Internal(bIsTrue);
        if (bReplicate && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_TRUE, true, RPCRecievers.All, bIsTrue);
        }
    }

    private void SetTrue_Internal(bool bIsTrue)
    {
        this.bIsTrue = bIsTrue;
    }

    public override bool IsTrue()
    {
        return bIsTrue;
    }
}
