/*
 * Defines the library's message ids and the messages it exchanges, each implementing IHawkMessage
 * with a Serialize and a Deserialize that must write and read the same fields in the same order,
 * since the layouts carry no field names. Structs hold small fixed layouts. The classes keep lists
 * and clear them before reading, so one instance can be reused. Nested messages and list items go
 * through the writer's Write and the reader's ReadHawkMessage, and the list types put only a count
 * before the items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Wire ids of the library's own messages; they equal the HawkNetworkMessages constants.
    /// Network object messages are sent with the literal id 4.
    /// </summary>
    public enum HawkMessageType : byte
    {
        /// <summary>
        /// Each value comes from the matching constant, so the enum and the constants cannot drift
        /// apart; every constant must fit in a byte.
        /// </summary>
        Authenticator = HawkNetworkMessages.Messageid_Authenticate,
        AuthenticatorRejectReason = HawkNetworkMessages.Messageid_Authenticate_RejectReason,
        Accepted = HawkNetworkMessages.Messageid_Accepted,
        SceneObjects = HawkNetworkMessages.Messageid_SceneObjects,
        NetworkObjectMessage = HawkNetworkMessages.Messageid_NetworkObject,
        SpawnNetworkPrefab = HawkNetworkMessages.Messageid_SpawnNetworkPrefab,
        SceneLoaded = HawkNetworkMessages.Messageid_SceneLoaded,
        SceneUnloaded = HawkNetworkMessages.Messageid_SceneUnloaded,
        SceneBatch = HawkNetworkMessages.Messageid_SceneBatch,
        ScenesDestroyObjects = HawkNetworkMessages.Messageid_ScenesDestroyObjects,
        PingPong = HawkNetworkMessages.Messageid_PingPong,
        Timestep = HawkNetworkMessages.Messageid_Timestep,
        /// <summary>
        /// Ping is backed by Messageid_Alive, so code using either name deals with the same id.
        /// </summary>
        Ping = HawkNetworkMessages.Messageid_Alive,
        DestroyNetworkObjectBatch = HawkNetworkMessages.Messageid_DestoryNetworkObjectBatch,
        PlayerInfo = HawkNetworkMessages.Messageid_PlayerInfo,
        PlayerKick = HawkNetworkMessages.Messageid_Kick,
        ServerInformation = HawkNetworkMessages.Messageid_ServerInfo,
        QueuedMessages = HawkNetworkMessages.Messageid_QueuedMessages,
        ActiveSceneChanging_Started = HawkNetworkMessages.Messageid_ActiveSceneChanging_Started,
        ActiveSceneChanging_Finished = HawkNetworkMessages.Messageid_ActiveSceneChanging_Finished,
    }

    /// <summary>
    /// Ids of the game's own messages, as WobblyNetworkMessages numbers them; ids above 100 reach
    /// onMessageRecieved.
    /// </summary>
    public enum MessageType : byte
    {
        PhysicsPrecision = WobblyNetworkMessages.PHYSICS_PRECISION_MODE_CHANGED,
    }

    /// <summary>
    /// The envelope of every packet: payload size (ushort), payload, message id. This is the
    /// layout HawkQueuedMessagesMessage reads for each batched message. The payload read back is
    /// a new array at offset 0.
    /// </summary>
    public struct HawkBaseMessage : IHawkMessage
    {
        public byte messageid;
        public ArraySegment<byte> payload;

        public void Deserialize(HawkNetReader reader)
        {
            // The length is read first and sizes a fresh buffer, so a payload is at most 65535
            // bytes.
            ushort length = reader.ReadUInt16();
            payload = reader.ReadBytes(new byte[length], length);
            // The id follows the payload, so a reader cannot dispatch before it has consumed the
            // whole payload.
            messageid = reader.ReadByte();
        }

        public void Serialize(HawkNetWriter writer)
        {
            // Payload.Count goes out as a ushort, so the payload must stay within 65535 bytes for
            // the prefix to match what follows.
            writer.Write((ushort)payload.Count);
            // WriteBytesNoSize is used because the length was already written just above.
            writer.WriteBytesNoSize(payload);
            writer.Write(messageid);
        }
    }

    public struct HawkRPCMessage : IHawkMessage
    {
        public byte rpc;
        public ArraySegment<byte> payload;

        public void Deserialize(HawkNetReader reader)
        {
            rpc = reader.ReadByte();
            // The rpc index comes before the payload, which uses the size-prefixed pair
            // Write(ArraySegment) and ReadBytesAndSize.
            payload = reader.ReadBytesAndSize();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(rpc);
            writer.Write(payload);
        }
    }

    public struct HawkNetworkObjectLocalMessage : IHawkMessage
    {
        public uint networkid;
        public byte messageid;
        public Recievers recievers;
        public bool bReliable;
        public ArraySegment<byte> payload;

        public void Deserialize(HawkNetReader reader)
        {
            networkid = reader.ReadPackedUInt32();
            messageid = reader.ReadByte();
            // recievers takes 3 bits on the wire, so only values 0 through 7 round-trip; this
            // matches the 3-bit write in Serialize.
            recievers = (Recievers)reader.ReadByte(3);
            bReliable = reader.ReadBoolean();
            payload = reader.ReadBytesAndSize();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.WritePackedUInt32(networkid);
            writer.Write(messageid);
            writer.Write((byte)recievers, 3);
            writer.Write(bReliable);
            writer.Write(payload);
        }
    }

    public struct HawkOwnershipMessage : IHawkMessage
    {
        public bool bIsOwner;

        public void Deserialize(HawkNetReader reader)
        {
            bIsOwner = reader.ReadBoolean();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(bIsOwner);
        }
    }

    /// <summary>
    /// Tells a client to spawn a registered prefab: its asset id, the first network id (children
    /// take the following ids), transform, ownership, the scene it belongs to and an optional
    /// object it waits for.
    /// </summary>
    public struct HawkSpawnNetworkPrefab : IHawkMessage
    {
        public Guid prefabAssetid;
        public uint networkid;
        public bool bSendTransform;
        public Vector3 position;
        public Quaternion rotation;
        public bool bIsOwner;
        public int sceneHash;
        public bool bAwaitForNetworkid;
        public uint awaitForNetworkid;

        public void Deserialize(HawkNetReader reader)
        {
            prefabAssetid = reader.ReadGUID();
            networkid = reader.ReadPackedUInt32();
            // The three flags are read before position and rotation, in the order Serialize writes
            // them, which differs from the field order above.
            bSendTransform = reader.ReadBoolean();
            bIsOwner = reader.ReadBoolean();
            bAwaitForNetworkid = reader.ReadBoolean();
            // Position and rotation are always on the wire, even when bSendTransform is false.
            position = reader.ReadVector3();
            rotation = reader.ReadQuaternion();
            sceneHash = reader.ReadInt32();
            // awaitForNetworkid is on the wire only when its flag is set; otherwise it reads as 0.
            awaitForNetworkid = bAwaitForNetworkid ? reader.ReadPackedUInt32() : 0;
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(prefabAssetid);
            writer.WritePackedUInt32(networkid);
            writer.Write(bSendTransform);
            writer.Write(bIsOwner);
            writer.Write(bAwaitForNetworkid);
            writer.Write(position);
            writer.Write(rotation);
            writer.Write(sceneHash);
            // Must mirror the conditional read in Deserialize, or every later byte of the packet
            // shifts.
            if (bAwaitForNetworkid)
            {
                writer.WritePackedUInt32(awaitForNetworkid);
            }
        }
    }

    /// <summary>
    /// The scenes a joining client must load: the active scene, then the additive ones.
    /// </summary>
    public class HawkSceneBatchMessage : IHawkMessage
    {
        public LoadUnloadSceneData activeSceneData = new LoadUnloadSceneData();
        public List<LoadUnloadSceneData> additiveScenesData = new List<LoadUnloadSceneData>();

        public void Deserialize(HawkNetReader reader)
        {
            activeSceneData = reader.ReadHawkMessage<LoadUnloadSceneData>();
            // Cleared first so a reused message does not keep additive scenes from an earlier
            // read.
            additiveScenesData.Clear();
            ushort count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                additiveScenesData.Add(reader.ReadHawkMessage<LoadUnloadSceneData>());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            // A null active scene is written as a default LoadUnloadSceneData, so the reader still
            // finds an entry first.
            writer.Write(activeSceneData ?? new LoadUnloadSceneData());
            // The count is a ushort, so at most 65535 additive scenes fit.
            writer.Write((ushort)additiveScenesData.Count);
            for (int i = 0; i < additiveScenesData.Count; i++)
            {
                writer.Write(additiveScenesData[i]);
            }
        }
    }

    /// <summary>
    /// A scene's network ids paired, by index, with the unique scene codes of its objects.
    /// </summary>
    public class HawkSceneObjectsMessage : IHawkMessage
    {
        public int sceneHash;
        public List<uint> networkids = new List<uint>();
        /// <summary>
        /// Parallel to networkids: entry i of each list belongs to the same object.
        /// </summary>
        public List<int> unqiueSceneCodes = new List<int>();

        public void Deserialize(HawkNetReader reader)
        {
            networkids.Clear();
            unqiueSceneCodes.Clear();

            sceneHash = reader.ReadInt32();
            ushort count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                networkids.Add(reader.ReadPackedUInt32());
                // Codes travel as uint; the cast keeps the bit pattern, so -1 is sent as
                // 4294967295 and read back as -1.
                unqiueSceneCodes.Add((int)reader.ReadPackedUInt32());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(sceneHash);
            // The count comes from networkids alone; unqiueSceneCodes needs at least as many
            // entries, or the loop throws.
            writer.Write((ushort)networkids.Count);
            for (int i = 0; i < networkids.Count; i++)
            {
                writer.WritePackedUInt32(networkids[i]);
                writer.WritePackedUInt32((uint)unqiueSceneCodes[i]);
            }
        }
    }

    /// <summary>
    /// Groups an RPC handler with its validation callback and mask in one value.
    /// </summary>
    public struct RPCCallbackData
    {
        public HawkNetworkObject.RPCCallback callback;
        public HawkNetworkObject.RPCValidateCallback validateCallback;
        public RPCValidateMask validateMask;
    }

    /// <summary>
    /// A list of messages: count (ushort), then each message inline.
    /// </summary>
    [Serializable]
    public class HawkMessageList<T> : List<T>, IHawkMessage where T : IHawkMessage, new()
    {
        public HawkMessageList()
        {
        }

        /// <summary>
        /// Presizes the list's storage; Count still starts at 0.
        /// </summary>
        public HawkMessageList(int capacity) : base(capacity)
        {
        }

        public void Deserialize(HawkNetReader reader)
        {
            // Clear comes first so a reused list holds only what this read produced.
            Clear();
            int count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                Add(reader.ReadHawkMessage<T>());
            }
        }

        /// <summary>
        /// preDeserialize gets each new item by ref before its fields are read, so changes to
        /// struct items are kept; it may be null.
        /// </summary>
        public void Deserialize(HawkNetReader reader, ActionRef<T> preDeserialize)
        {
            Clear();
            int count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                T item = new T();
                preDeserialize?.Invoke(ref item);
                item.Deserialize(reader);
                Add(item);
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            // Count is written as a ushort, so the list must hold at most 65535 items to read back
            // whole.
            writer.Write((ushort)Count);
            for (int i = 0; i < Count; i++)
            {
                writer.Write(this[i]);
            }
        }
    }

    /// <summary>
    /// A list of messages whose count takes only countBits bits (at most 2^countBits - 1 items);
    /// each message is inline. bitsPerItem is the caller's hint of an item's size.
    /// </summary>
    public class HawkMessageListCustomBit<T> : List<T>, IHawkMessage where T : IHawkMessage, new()
    {
        /// <summary>
        /// Width of the count on the wire; the sender and the receiver must construct the list with
        /// the same value.
        /// </summary>
        private readonly int countBits;
        private readonly int bitsPerItem;

        public HawkMessageListCustomBit(int countBits, int bitsPerItem)
        {
            this.countBits = countBits;
            this.bitsPerItem = bitsPerItem;
        }

        public int GetMaxCount()
        {
            // With countBits 3 this is 7, the largest count those bits can hold.
            return (1 << countBits) - 1;
        }

        public void Deserialize(HawkNetReader reader)
        {
            Deserialize(reader, null);
        }

        public void Deserialize(HawkNetReader reader, ActionRef<T> preDeserialize)
        {
            Clear();
            // Reads exactly countBits bits for the count, the width Serialize writes.
            int count = (int)reader.ReadBits(countBits);
            for (int i = 0; i < count; i++)
            {
                T item = new T();
                preDeserialize?.Invoke(ref item);
                item.Deserialize(reader);
                Add(item);
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            // Items past GetMaxCount are not sent: with countBits 3 and 10 items, the count is 7
            // and only the first 7 go out.
            int count = Math.Min(Count, GetMaxCount());
            writer.WriteBits((ulong)count, countBits);
            for (int i = 0; i < count; i++)
            {
                writer.Write(this[i]);
            }
        }
    }

    /// <summary>
    /// Wraps a Vector3 as an IHawkMessage so it can be an item of the message lists, which need
    /// IHawkMessage and a parameterless constructor.
    /// </summary>
    public struct HawkVector3Type : IHawkMessage
    {
        public Vector3 value;

        public HawkVector3Type(Vector3 value)
        {
            this.value = value;
        }

        /// <summary>
        /// The two implicit conversions let a Vector3 and this wrapper stand in for each other
        /// without casts.
        /// </summary>
        public static implicit operator Vector3(HawkVector3Type v)
        {
            return v.value;
        }

        public static implicit operator HawkVector3Type(Vector3 v)
        {
            return new HawkVector3Type(v);
        }

        public void Deserialize(HawkNetReader reader)
        {
            value = reader.ReadVector3();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(value);
        }
    }
}
