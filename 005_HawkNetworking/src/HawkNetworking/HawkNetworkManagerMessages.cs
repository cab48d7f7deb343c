using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Sockets;


using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

#if UNITY_EDITOR
using UnityEditor;
#endif
namespace HawkNetworking
{
    public class HawkQueuedMessagesMessage : IHawkMessage
    {
        int mtu;

        public ArraySegment<byte> data;
        public byte count;
        public List<HawkBaseMessage> messages = new List<HawkBaseMessage>(20);
        public List<byte[]> allocatedBytes = new List<byte[]>();

        public HawkQueuedMessagesMessage(int mtu)
        {
            this.mtu = mtu;
        }

        public void Deserialize(HawkNetReader reader)
        {
            count = reader.ReadByte();
            messages.Clear();

            while (allocatedBytes.Count < count)
            {
                allocatedBytes.Add(new byte[mtu]);
            }

            for (int i = 0; i < count; i++)
            {
                HawkBaseMessage baseMessage = new HawkBaseMessage();

                ushort payloadLength = reader.ReadUInt16();
                if (payloadLength > allocatedBytes[i].Length)
                    throw new FormatException("Queued message payload length " + payloadLength + " exceeds buffer size " + allocatedBytes[i].Length);

                baseMessage.payload = reader.ReadBytes(allocatedBytes[i], payloadLength);
                baseMessage.messageid = reader.ReadByte();

                messages.Add(baseMessage);
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(count);
            writer.WriteBytesNoSize(data);
        }
    }

    public struct HawkServerInformationMessage : IHawkMessage
    {
        public int maxPlayers;
        public void Deserialize(HawkNetReader reader)
        {
            maxPlayers = reader.ReadByte();
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write((byte)maxPlayers);
        }
    }

    public struct HawkPlayerKickMessage : IHawkMessage
    {
        public int reason;
        public void Deserialize(HawkNetReader reader)
        {
            reason = reader.ReadInt32();
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(reason);
        }
    }

    public struct HawkPlayerInfoMessage : IHawkMessage
    {
        public string PlayerName;
        public void Deserialize(HawkNetReader reader)
        {
            PlayerName = reader.ReadString();
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(PlayerName);
        }
    }

    public class HawkDestroyNetworkObjectBatchMessage : IHawkMessage
    {
        public List<uint> pendNetworkObjectIDs = new List<uint>();

        public void Deserialize(HawkNetReader reader)
        {
            pendNetworkObjectIDs.Clear();
            ushort length = reader.ReadUInt16();
            for (int i = 0; i < length; i++)
            {
                pendNetworkObjectIDs.Add(reader.ReadPackedUInt32());
            }
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write((ushort)pendNetworkObjectIDs.Count);
            for (int i = 0; i < pendNetworkObjectIDs.Count; i++)
            {
                writer.WritePackedUInt32(pendNetworkObjectIDs[i]);
            }
        }
    }

    public struct HawkTimestepMessage : IHawkMessage
    {
        public ulong timestep;
        public void Deserialize(HawkNetReader reader)
        {
            timestep = reader.ReadPackedUInt64();
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.WritePackedUInt64(timestep);
        }
    }

    public class HawkScenesDestroyObjects : IHawkMessage
    {
        public int sceneIndex;
        public List<int> uniqueSceneCodes = new List<int>();
        public void Deserialize(HawkNetReader reader)
        {
            uniqueSceneCodes.Clear();

            sceneIndex = reader.ReadInt32();
            ushort length = reader.ReadUInt16();
            for (int i = 0; i < length; i++)
            {
                uniqueSceneCodes.Add(reader.ReadInt32());
            }
        }
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(sceneIndex);

            writer.Write((ushort)uniqueSceneCodes.Count);
            for (int i = 0; i < uniqueSceneCodes.Count; i++)
            {
                writer.Write(uniqueSceneCodes[i]);
            }
        }
    }
}
