/*
 * Server-driven on/off switch for a hot tub's particle effect. Only the server changes state. It
 * broadcasts the new value by RPC and applies it locally. Clients apply the value when the RPC
 * arrives, and the server skips that RPC so it does not apply the change a second time.
 */
using HawkNetworking;
using UnityEngine;

public class HotTub : StaticObject
{
    [SerializeField]
    private BaseParticle baseParticle;

    private bool bOn = false;
    private byte RPC_CLIENT_SET_HOT_TUB_ON;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_HOT_TUB_ON = networkObject.RegisterRPC(ClientSetHotTubOn);
    }

    public void Toggle()
    {
        // Flips the last applied state. On a client this does nothing, because SetHotTubOn returns
        // early there.
        SetHotTubOn(!bOn);
    }

    public void SetHotTubOn(bool bOn)
    {
        if (networkObject is null || !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_SET_HOT_TUB_ON, true, RPCRecievers.All, bOn);

        SetHotTubOn_Internal(bOn);
    }

    private void SetHotTubOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        // With no particle assigned, only the flag changes, so a later Toggle still alternates
        // correctly.
        if (baseParticle)
        {
            if (bOn)
            {
                baseParticle.Play();
            }
            else
            {
                baseParticle.Stop();
            }
        }
    }

    private void ClientSetHotTubOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        bool bOn = reader.ReadBoolean();
        SetHotTubOn_Internal(bOn);
    }
}
