/*
 * Networked on/off shower. Any peer's interaction sends a toggle request to the server. The server
 * flips its state, plays or stops the particle, and sends a buffered RPC with the new value to
 * all. Clients then apply that value locally. The server ignores its own broadcast, and clients do
 * not rebroadcast because only the server sends.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ShowerInteract))]
public class Shower : HawkNetworkBehaviour
{
    [SerializeField]
    private BaseParticle showerParticle;

    private bool bShowerOn = false;

    private byte RPC_CLIENT_SET_SHOWER_ON;
    private byte RPC_SERVER_TOGGLE_SHOWER;

    /// <summary>
    /// Registration order fixes the byte IDs used for both RPCs.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SHOWER_ON = networkObject.RegisterRPC(ClientSetShowerOn);
        RPC_SERVER_TOGGLE_SHOWER = networkObject.RegisterRPC(ServerToggleShower);
    }

    /// <summary>
    /// The playerController argument is not sent; the server toggles regardless of who asked.
    /// </summary>
    public void ToggleShower(PlayerController playerController)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_TOGGLE_SHOWER, RPCRecievers.Server);
        }
    }

    private void ToggleShower()
    {
        if (bShowerOn)
        {
            TurnOffShower();
        }
        else
        {
            TurnOnShower();
        }
    }

    private void TurnOnShower()
    {
        bShowerOn = true;

        if (showerParticle)
        {
            showerParticle.Play();
        }

        // Broadcast
        if (networkObject != null && networkObject.IsServer())
        {
            // Buffered, so clients that join later also receive the latest on/off value.
            networkObject.SendRPC(RPC_CLIENT_SET_SHOWER_ON, true, RPCRecievers.AllBuffered, true);
        }
    }

    private void TurnOffShower()
    {
        bShowerOn = false;

        if (showerParticle)
        {
            showerParticle.Stop();
        }

        // Broadcast
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SHOWER_ON, true, RPCRecievers.AllBuffered, false);
        }
    }

    private void ClientSetShowerOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the change in TurnOnShower or TurnOffShower.
        if (networkObject.IsServer())
        {
            return;
        }

        bool bToggleOn = reader.ReadBoolean();

        if (bToggleOn)
        {
            TurnOnShower();
        }
        else
        {
            TurnOffShower();
        }
    }

    private void ServerToggleShower(HawkNetReader reader, HawkRPCInfo info)
    {
        ToggleShower();
    }
}
