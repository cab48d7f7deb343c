/*
 * Holds the package and colour of one finished science item. The setters store the values locally
 * and, on the server, send both in one RPC to the other peers, which read them back in the same
 * order and retint the renderer.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// The finished science the machine puts out: it carries the science package it was made from
/// and shows the science's colour. The server sets both; the clients get them.
/// </summary>
public class MountainBaseScienceSmallContainer : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Renderer colorRenderer;

    private byte RPC_CLIENT_SET_SCIENCE;

    private SciencePackage sciencePackage;
    private Color scienceColor = Color.white;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SCIENCE = networkObject.RegisterRPC(ClientSetScience, RPCValidateMask.Server);
    }

    public void SetSciencePackage(SciencePackage sciencePackage)
    {
        // Nothing visible shows the package, so there is no ApplyColor here; the send still
        // carries the current colour.
        this.sciencePackage = sciencePackage;
        ServerSendScience();
    }

    public void SetScienceColor(Color scienceColor)
    {
        this.scienceColor = scienceColor;
        ApplyColor();
        ServerSendScience();
    }

    public SciencePackage GetSciencePackage()
    {
        return sciencePackage;
    }

    private void ServerSendScience()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SCIENCE, true, RPCRecievers.OthersBuffered, sciencePackage, scienceColor);
        }
    }

    private void ClientSetScience(HawkNetReader reader, HawkRPCInfo info)
    {
        sciencePackage = reader.ReadHawkMessage<SciencePackage>();
        scienceColor = reader.ReadColor();
        ApplyColor();
    }

    private void ApplyColor()
    {
        if (colorRenderer && colorRenderer.material)
        {
            // Renderer.material gives this renderer its own material instance, so only this
            // container's tint changes.
            colorRenderer.material.color = scienceColor;
        }
    }
}
