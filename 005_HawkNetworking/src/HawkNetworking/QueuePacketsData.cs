using System;

namespace HawkNetworking
{
    /// <summary>
    /// One receiver's batch for one delivery method: serialized base messages laid end to end, at
    /// most mtu bytes and 255 messages. HawkQueuedMessagesMessage sends the count and these bytes.
    /// </summary>
    public class QueuePacketsData
    {
        private readonly int mtu;
        private readonly byte[] buffer;
        private int length;
        private byte messageCount;

        public QueuePacketsData(int mtu)
        {
            this.mtu = mtu;
            buffer = new byte[mtu];
        }

        /// <summary>
        /// Adds a packet when it fits in what is left of the MTU; returns false and adds nothing
        /// otherwise.
        /// </summary>
        public bool Append(byte[] data, int dataLength)
        {
            if (dataLength < 0 || length + dataLength > mtu || messageCount == byte.MaxValue)
            {
                return false;
            }

            Buffer.BlockCopy(data, 0, buffer, length, dataLength);
            length += dataLength;
            messageCount++;
            return true;
        }

        public void Clear()
        {
            length = 0;
            messageCount = 0;
        }

        public bool ContainsData()
        {
            return messageCount > 0;
        }

        public ArraySegment<byte> GetArraySegment()
        {
            return new ArraySegment<byte>(buffer, 0, length);
        }

        public int GetMaxMTU()
        {
            return mtu;
        }

        public byte GetMessageCount()
        {
            return messageCount;
        }

        public int GetLength()
        {
            return length;
        }
    }
}
