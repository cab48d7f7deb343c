using System;
using HawkNetworking;

namespace ModWobblyLife.Network
{
    public interface IModNetworkMessage
    {
        void Serialize(ModNetworkWriter writer);

        void Deserialize(ModNetworkReader reader);
    }

    public static class ModNetworkMessageExtensions
    {
        /// <summary>
        /// The message as one block to pass among an RPC's arguments; the receiver reads it back
        /// with ModNetworkReader.ReadNetworkMessage.
        /// </summary>
        public static ArraySegment<byte> Serialize(this IModNetworkMessage message)
        {
            HawkNetWriter writer = new HawkNetWriter();
            message.Serialize(new ModNetworkWriter(writer));
            return new ArraySegment<byte>(writer.ToArray());
        }
    }
}
