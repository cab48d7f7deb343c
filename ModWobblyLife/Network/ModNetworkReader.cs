using System;
using HawkNetworking;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Reads an RPC's payload in the order it was written.
    /// </summary>
    public class ModNetworkReader
    {
        private readonly HawkNetReader reader;

        public ModNetworkReader(HawkNetReader reader)
        {
            this.reader = reader;
        }

        public bool ReadBoolean()
        {
            return reader.ReadBoolean();
        }

        public byte ReadByte()
        {
            return reader.ReadByte();
        }

        public ulong ReadUInt64()
        {
            return reader.ReadUInt64();
        }

        public string ReadString()
        {
            return reader.ReadString();
        }

        /// <summary>
        /// Fills message from a block written by IModNetworkMessage.Serialize().
        /// </summary>
        public void ReadNetworkMessage(IModNetworkMessage message)
        {
            ArraySegment<byte> data = reader.ReadBytesAndSize();
            message.Deserialize(new ModNetworkReader(new HawkNetReader(data)));
        }
    }
}
