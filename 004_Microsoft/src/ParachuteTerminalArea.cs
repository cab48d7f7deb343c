using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// An area a parachute terminal sends players to. The server decides whether it is available and
/// tells every peer; entering it is up to the kind of area.
/// </summary>
public abstract class ParachuteTerminalArea : HawkNetworkSubBehaviour
{
    [SerializeField]
    private ParachuteTerminalAreaData areaData = new ParachuteTerminalAreaData();

    [SerializeField]
    private bool bAvaliable = true;

    public Action<ParachuteTerminalArea, bool> onAvaliableChanged;

    private byte RPC_CLIENT_SET_AVALIABLE;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_AVALIABLE = networkObject.RegisterRPC(ClientSetAvaliable, RPCValidateMask.Server);
    }

    /// <summary>
    /// Server: sends the player to this area.
    /// </summary>
    public abstract void ServerEnter(PlayerController playerController);

    public void ServerSetAvaliable(bool bAvaliable)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetAvaliable_Internal(bAvaliable);
        networkObject.SendRPC(RPC_CLIENT_SET_AVALIABLE, true, RPCRecievers.OthersBuffered, bAvaliable);
    }

    private void ClientSetAvaliable(HawkNetReader reader, HawkRPCInfo info)
    {
        SetAvaliable_Internal(reader.ReadBoolean());
    }

    private void SetAvaliable_Internal(bool bAvaliable)
    {
        if (this.bAvaliable == bAvaliable)
        {
            return;
        }
        this.bAvaliable = bAvaliable;
        onAvaliableChanged?.Invoke(this, bAvaliable);
    }

    public bool IsAvaliable()
    {
        return bAvaliable;
    }

    public ParachuteTerminalAreaData GetAreaData()
    {
        return areaData;
    }
}
