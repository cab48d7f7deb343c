using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The rocket test stand: once the server runs the test (e.g. from its launch button's event),
/// every peer knows the rocket has been tested.
/// </summary>
public class MountainBaseRocketTest : HawkNetworkBehaviour
{
    public UnityEvent onTested = new UnityEvent();

    private byte RPC_CLIENT_TESTED;
    private bool bTested;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TESTED = networkObject.RegisterRPC(ClientTested, RPCValidateMask.Server);
    }

    /// <summary>
    /// Server: runs the test; only the first run counts.
    /// </summary>
    public void ServerRunTest()
    {
        if (bTested || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        Tested_Internal();
        networkObject.SendRPC(RPC_CLIENT_TESTED, true, RPCRecievers.OthersBuffered);
    }

    private void ClientTested(HawkNetReader reader, HawkRPCInfo info)
    {
        Tested_Internal();
    }

    private void Tested_Internal()
    {
        if (bTested)
        {
            return;
        }
        bTested = true;
        onTested?.Invoke();
    }

    public bool HasTested()
    {
        return bTested;
    }
}
