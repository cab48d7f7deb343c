/*
 * Keeps an array of lockable entries in sync across the network. The server locks or unlocks
 * entries and broadcasts the set of unlocked indices. Every receiver rebuilds each entry's lock
 * state from that set, using one message object that is reused for every send and receive.
 */
using HawkNetworking;
using UnityEngine;

public class DreamCastleLockSystem : HawkNetworkBehaviour
{
    [SerializeField]
    private DreamCastleLockSystemData[] lockSystemDatas;

    private byte RPC_CLIENT_LOCK_SYSTEM_UPDATE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_LOCK_SYSTEM_UPDATE = networkObject.RegisterRPC(ClientLockSystemUpdate);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // All entries start locked locally; clients learn of unlocks only through the RPC.
        foreach (var item in this.lockSystemDatas)
        {
            item.SetLocked(true);
        }
    }

    public void LockAll()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        foreach (var item in this.lockSystemDatas)
        {
            item.SetLocked(true);
        }
        // An empty set tells every receiver to lock all entries.
        message.unlockedKeys.Clear();
        networkObject.SendRPC(RPC_CLIENT_LOCK_SYSTEM_UPDATE, true, RPCRecievers.All, message.SerializeNonAlloc());
    }

    /// <summary>
    /// Every entry whose key matches is unlocked, and its index is added only once even if the same
    /// key is unlocked again.
    /// </summary>
    public void Unlock(string key)
    {
        for (int i = 0; i < this.lockSystemDatas.Length; i++)
        {
            if (lockSystemDatas[i].GetKey() == key)
            {
                lockSystemDatas[i].SetLocked(false);
                if (!message.unlockedKeys.Contains((byte)i))
                {
                    message.unlockedKeys.Add((byte)i);
                }
            }
        }
        networkObject.SendRPC(RPC_CLIENT_LOCK_SYSTEM_UPDATE, true, RPCRecievers.All, message.SerializeNonAlloc());
    }

    private void ClientLockSystemUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // The received set replaces the message contents, then each entry is locked unless its
        // index is in the set, so each RPC carries the full state rather than a change.
        message.Deserialize(reader.ReadBytesAndSize());
        for (int i = 0; i < lockSystemDatas.Length; i++)
        {
            this.lockSystemDatas[i].SetLocked(!message.unlockedKeys.Contains((byte)i));
        }
    }

    DreamCastleLockSystemDataMessage message = new DreamCastleLockSystemDataMessage();
}
