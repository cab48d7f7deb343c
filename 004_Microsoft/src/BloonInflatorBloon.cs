/*
 * Gives each spawned balloon a random uniform size, chosen by the server when its network object
 * starts. The server applies the scale locally and sends it as a buffered RPC to the other peers.
 * It also exposes the pivot Transform that BloonInflator scales during inflation.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using FMODUnity;

public class BloonInflatorBloon : HawkNetworking.HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_SCALE;
    [SerializeField]
    private float minScale = 0.6f;
    [SerializeField]
    private float maxScale = 1f;

    [SerializeField]
    private Transform inflatPivot;

    #region HawkNetworkBehaviour
    #region RegisterRPCs
    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SCALE = networkObject.RegisterRPC(ClientSetScale);
    }
    #endregion
    #region NetworkStart
    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            ServerNewScale();
        }
    }
    #endregion
    #endregion

    void ServerNewScale()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // With the default limits of 0.6 and 1, a roll of 0.8 sets localScale to (0.8, 0.8, 0.8).
        float scale = Random.Range(minScale, maxScale);
        // Buffered so that peers joining later still receive the chosen scale.
        networkObject.SendRPC(RPC_CLIENT_SET_SCALE, true, HawkNetworking.RPCRecievers.OthersBuffered, scale);
        SetScale_Internal(scale);
    }
    void SetScale_Internal(float scale)
    {
        transform.localScale = new Vector3(scale, scale, scale);
    }
    public Transform GetInflatPivotTransform()
    {
        return inflatPivot;
    }

    #region RPCs
    void ClientSetScale(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server already applied the scale in ServerNewScale.
        if (networkObject.IsServer())
        {
            return;
        }
        SetScale_Internal(reader.ReadSingle());
    }
    #endregion
}
