/*
 * Manages breakable blocking pieces that must all be knocked down by an allowed hand tool before
 * the model can be painted. Each ArtStudioModelBlockData forwards its collisions here. On the
 * server, a qualifying hit moves that block one step from Normal to Damaged to Destroyed and
 * stores the mode in a shared byte array. All modes are then applied again, and
 * onServerBlockCompleted is raised when every block is destroyed. The array is sent to other
 * clients one frame later along with a timestep, so older updates are dropped, and a separate RPC
 * plays a hit particle at the contact point.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

#region NetworkStructs

public class ArtStudioModelBlockDataMessage : IHawkMessage
{
    public byte[] blockData;
    
    public void Deserialize(HawkNetReader reader)
    {
        // There is no length prefix, so both sides need blockData arrays of equal length. Each
        // entry is written and read with the same width argument of 2.
        if (blockData != null)
        {
            for (byte i = 0; i < blockData.Length; i++)
            {
                blockData[i] = reader.ReadByte(2);
            }
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        if (blockData != null)
        {
            for (byte i = 0; i < blockData.Length; i++)
            {
                writer.Write(blockData[i], 2);
            }
        }
    }
}

#endregion

public class ArtStudioModelBlock : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_UPDATE_BLOCK_DATA;
    private byte RPC_CLIENT_PLAY_HIT;
    
    public Action onServerBlockCompleted;
    
    [SerializeField] private ArtStudioModelBlockData[] blockDatas;
    [SerializeField] HandTool.HandToolType allowedHandToolType = HandTool.HandToolType.All;

    private ArtStudioModelBlockDataMessage blockDataPacket;
    
    private Coroutine serverSyncBlockDataCoroutine;

    /// <summary>
    /// Timestep of the newest block update applied on this client. It starts at 0.
    /// </summary>
    private ulong blockDataTimestep;
    
    #region Register
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_BLOCK_DATA = networkObject.RegisterRPC(ClientUpdateBlockData, RPCValidateMask.None);
        RPC_CLIENT_PLAY_HIT = networkObject.RegisterRPC(ClientPlayHit, RPCValidateMask.None);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        blockDataPacket = new ArtStudioModelBlockDataMessage();
        // One byte per block, at the same index as blockDatas, holding the numeric value of its
        // mode.
        blockDataPacket.blockData = new byte[blockDatas.Length];

        for (int i = 0; i < blockDatas.Length; i++)
        {
            // Hooks each block's collision listener before subscribing to the forwarded event.
            blockDatas[i].Awake();
            blockDatas[i].onCollisionEnter += OnBlockCollisionEnter;
        }
    }
    #endregion
    
    #region Collision delegates

    private void OnBlockCollisionEnter(ArtStudioModelBlockData block, Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        HandTool handTool = collision.collider.GetComponentInParent<HandTool>();
        // The tool must match the allowed type and TryHit must return true before a block is
        // damaged.
        if (handTool && handTool.IsToolType(allowedHandToolType) && handTool.TryHit())
        {
            if (blockDataPacket != null && blockDataPacket.blockData != null)
            {
                for (int i = 0; i < blockDatas.Length; i++)
                {
                    ArtStudioModelBlockData blockData = blockDatas[i];
                    if (block == blockData)
                    {
                        // Destroyed blocks are ignored, so the mode never steps past the last enum
                        // value.
                        if (blockData.GetCurrentMode() == ArtStudioModelBlockData.ArtStudioModelBlockDataMode.Destroyed)
                        {
                            return;
                        }

                        // Steps the mode by its byte value. For example, Damaged (1) plus 1 gives
                        // Destroyed (2).
                        blockData.SetBlockMode((ArtStudioModelBlockData.ArtStudioModelBlockDataMode) (((byte) blockData.GetCurrentMode()) + 1));
                        blockDataPacket.blockData[i] = (byte) blockData.GetCurrentMode();
                        // Applies every stored mode again and checks for completion. Blocks whose
                        // mode did not change return early in SetBlockMode.
                        OnBlockDataUpdated();
                        ServerSyncBlockData();
                        if (collision.contactCount > 0)
                        {
                            ContactPoint contactPoint = collision.GetContact(0);
                            networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_HIT, RPCRecievers.All, (byte)i, contactPoint.point);
                        }

                        break;
                    }
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Raises onServerBlockCompleted each time it runs with every block destroyed, including runs
    /// from client updates.
    /// </summary>
    private void OnBlockDataUpdated()
    {
        bool bCompleted = true;
        for (int i = 0; i < blockDataPacket.blockData.Length; i++)
        {
            ArtStudioModelBlockData.ArtStudioModelBlockDataMode mode =
                (ArtStudioModelBlockData.ArtStudioModelBlockDataMode)blockDataPacket.blockData[i];
            blockDatas[i].SetBlockMode(mode);
            if (mode != ArtStudioModelBlockData.ArtStudioModelBlockDataMode.Destroyed)
            {
                bCompleted = false;
            }
        }

        if (bCompleted)
        {
            onServerBlockCompleted?.Invoke();
        }
    }

    #region Server

    private void ServerSyncBlockData()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (serverSyncBlockDataCoroutine != null)
        {
            StopCoroutine(serverSyncBlockDataCoroutine);
        }

        serverSyncBlockDataCoroutine = StartCoroutine(DelayedServerSyncBlockData());
    }
    #endregion
    #region Client
    
    private void ClientPlayHit(HawkNetReader reader, HawkRPCInfo info)
    {
        byte index = reader.ReadByte();
        // The hit point is read only when the index fits the array.
        if (blockDatas.Length > index)
        {
            Vector3 hitPoint = reader.ReadVector3();
            blockDatas[index].PlayHitParticle(hitPoint);
        }
    }
    
    private void ClientUpdateBlockData(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        // Duplicate or older updates arrive with a timestep no greater than the last applied one
        // and are dropped.
        if (timestep <= blockDataTimestep)
        {
            return;
        }

        blockDataTimestep = timestep;
        
        blockDataPacket.Deserialize(reader.ReadBytesAndSize());
        OnBlockDataUpdated();
    }
    #endregion

    private IEnumerator DelayedServerSyncBlockData()
    {
        yield return null;

        // Sends the current timestep along with the packed modes, which ClientUpdateBlockData uses
        // to order the updates.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_BLOCK_DATA, true, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), blockDataPacket.SerializeNonAlloc());
    }

    /// <summary>
    /// Returns true only when every entry is Destroyed. An empty block array counts as completed.
    /// </summary>
    public bool IsCompleted()
    {
        for (int i = 0; i < blockDataPacket.blockData.Length; i++)
        {
            if (blockDataPacket.blockData[i] != (byte)ArtStudioModelBlockData.ArtStudioModelBlockDataMode.Destroyed)
            {
                return false;
            }
        }

        return true;
    }
}
