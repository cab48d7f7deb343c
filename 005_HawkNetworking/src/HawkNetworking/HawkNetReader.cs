using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Reads the bit stream that HawkNetWriter writes, in the same order. Reading past the length
    /// given to Replace throws EndOfStreamException.
    /// </summary>
    public class HawkNetReader
    {
        private static readonly byte[] Empty = new byte[0];

        /// <summary>
        /// An empty array rather than null means a read with no data throws EndOfStreamException
        /// from CheckBits.
        /// </summary>
        private byte[] buffer = Empty;
        private int length;
        private int bitPosition;

        public HawkNetReader()
        {
        }

        public HawkNetReader(byte[] data) : this()
        {
            Replace(data, data != null ? data.Length : 0);
        }

        public HawkNetReader(ArraySegment<byte> data) : this()
        {
            // The segment's Offset is not used; reading starts at the array's first byte.
            Replace(data.Array, data.Count);
        }

        /// <summary>
        /// Reads the first length bytes of data from the start; the array is used, not copied.
        /// </summary>
        public void Replace(byte[] data, int length)
        {
            buffer = data ?? Empty;
            // The length is clamped to the array, so a larger length cannot read past its end.
            this.length = data == null ? 0 : Math.Min(length, data.Length);
            bitPosition = 0;
        }

        public void SeekZero()
        {
            bitPosition = 0;
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Byte position, rounded up to the next whole byte.
        /// </summary>
        public int Position
        {
            // For example, bit 9 gives Position 2.
            get { return (bitPosition + 7) >> 3; }
        }

        public int BitPosition
        {
            get { return bitPosition; }
        }

        public bool IsEndOfData()
        {
            // This is true as soon as less than a whole byte is left. With a length of 2 and bit
            // 9, 17 > 16, so it is true while 7 bits remain.
            return bitPosition + 8 > length * 8;
        }

        private void CheckBits(int bits)
        {
            // The check comes before anything is read, so a failed read leaves the position
            // unchanged.
            if (bitPosition + bits > length * 8)
                throw new EndOfStreamException("HawkNetReader: buffer underflow, reading " + bits + " bits at bit " + bitPosition + " of " + (length * 8));
        }

        public ulong ReadBits(int bits)
        {
            CheckBits(bits);
            ulong value = 0;
            // Fast path when both the position and the width fall on whole bytes. The first byte
            // holds the lowest bits, as in the bit loop.
            if ((bitPosition & 7) == 0 && (bits & 7) == 0)
            {
                int index = bitPosition >> 3;
                for (int i = 0; i < bits; i += 8)
                    value |= (ulong)buffer[index++] << i;
                bitPosition += bits;
                return value;
            }

            for (int i = 0; i < bits; i++)
            {
                // Bits are read lowest first within each byte, and stream bit i becomes bit i of
                // the value.
                if ((buffer[bitPosition >> 3] & (1 << (bitPosition & 7))) != 0)
                    value |= 1UL << i;
                bitPosition++;
            }
            return value;
        }

        public byte ReadByte()
        {
            return (byte)ReadBits(8);
        }

        public byte ReadByte(int bits)
        {
            return (byte)ReadBits(bits);
        }

        public sbyte ReadSByte()
        {
            // The cast through byte keeps the sign; 0xFF reads as -1.
            return (sbyte)(byte)ReadBits(8);
        }

        public bool ReadBoolean()
        {
            return ReadBits(1) != 0;
        }

        public char ReadChar()
        {
            return (char)ReadBits(16);
        }

        public short ReadInt16()
        {
            return (short)(ushort)ReadBits(16);
        }

        public ushort ReadUInt16()
        {
            return (ushort)ReadBits(16);
        }

        public int ReadInt32()
        {
            return (int)(uint)ReadBits(32);
        }

        public uint ReadUInt32()
        {
            return (uint)ReadBits(32);
        }

        public long ReadInt64()
        {
            return (long)ReadBits(64);
        }

        public ulong ReadUInt64()
        {
            return ReadBits(64);
        }

        public float ReadSingle()
        {
            // The bits are reinterpreted as a float, not converted from an integer.
            return BitConverter.Int32BitsToSingle((int)(uint)ReadBits(32));
        }

        public double ReadDouble()
        {
            return BitConverter.Int64BitsToDouble((long)ReadBits(64));
        }

        public string ReadString()
        {
            uint size = ReadPackedUInt32();
            // The size is the byte count plus one, so 0 stands for null.
            if (size == 0)
                return null;

            byte[] bytes = new byte[size - 1];
            ReadBytes(bytes, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        public uint ReadPackedUInt32()
        {
            // Any bits above 32 in the packed value are dropped.
            return (uint)ReadPackedUInt64();
        }

        public ulong ReadPackedUInt64()
        {
            // Seven bits per byte, lowest group first, with the high bit set while more bytes
            // follow. For example, 300 is the two bytes 0xAC 0x02.
            ulong value = 0;
            int shift = 0;
            while (true)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
                shift += 7;
                // At most 10 bytes are accepted. A run of continuation bytes throws here instead
                // of shifting past 64 bits.
                if (shift > 63)
                    throw new FormatException("HawkNetReader: packed integer too long");
            }
        }

        /// <summary>
        /// Copies count bytes into output from its start and returns them as a segment of it.
        /// </summary>
        public ArraySegment<byte> ReadBytes(byte[] output, int count)
        {
            // output must hold at least count bytes. The bounds are checked before anything is
            // copied.
            CheckBits(count * 8);
            if ((bitPosition & 7) == 0)
            {
                Buffer.BlockCopy(buffer, bitPosition >> 3, output, 0, count);
                bitPosition += count * 8;
            }
            else
            {
                for (int i = 0; i < count; i++)
                    output[i] = (byte)ReadBits(8);
            }
            return new ArraySegment<byte>(output, 0, count);
        }

        public byte[] ReadBytes(int count)
        {
            byte[] output = new byte[count];
            ReadBytes(output, count);
            return output;
        }

        /// <summary>
        /// Reads what Write(byte[]) / Write(ArraySegment) wrote, into a new array at offset 0.
        /// </summary>
        public ArraySegment<byte> ReadBytesAndSize()
        {
            uint count = ReadPackedUInt32();
            // The size is checked against the data before the array is allocated.
            CheckBits((int)count * 8);
            return new ArraySegment<byte>(ReadBytes((int)count));
        }

        public Vector2 ReadVector2()
        {
            return new Vector2(ReadSingle(), ReadSingle());
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            return new Vector3(x, y, z);
        }

        public Vector4 ReadVector4()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            float w = ReadSingle();
            return new Vector4(x, y, z, w);
        }

        public Quaternion ReadQuaternion()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            float w = ReadSingle();
            return new Quaternion(x, y, z, w);
        }

        public Color ReadColor()
        {
            float r = ReadSingle();
            float g = ReadSingle();
            float b = ReadSingle();
            float a = ReadSingle();
            return new Color(r, g, b, a);
        }

        public Color32 ReadColor32()
        {
            byte r = ReadByte();
            byte g = ReadByte();
            byte b = ReadByte();
            byte a = ReadByte();
            return new Color32(r, g, b, a);
        }

        public Guid ReadGUID()
        {
            // The 16 bytes are taken in Guid(byte[]) order.
            return new Guid(ReadBytes(16));
        }

        public void ReadMask(out bool b0, out bool b1, out bool b2, out bool b3, out bool b4, out bool b5, out bool b6, out bool b7)
        {
            // Bit 0 of the byte is b0 and bit 7 is b7.
            byte mask = ReadByte();
            b0 = (mask & 1) != 0;
            b1 = (mask & 2) != 0;
            b2 = (mask & 4) != 0;
            b3 = (mask & 8) != 0;
            b4 = (mask & 16) != 0;
            b5 = (mask & 32) != 0;
            b6 = (mask & 64) != 0;
            b7 = (mask & 128) != 0;
        }

        /// <summary>
        /// Reads a message written inline by Write(IHawkMessage).
        /// </summary>
        public T ReadHawkMessage<T>() where T : IHawkMessage, new()
        {
            T message = new T();
            message.Deserialize(this);
            return message;
        }

        /// <summary>
        /// Reads a message sent as bytes with size (a serialized message passed as an argument).
        /// </summary>
        public T ReadSubHawkMessage<T>() where T : IHawkMessage, new()
        {
            // The message is read from its own sized bytes, so the outer read skips exactly its
            // length.
            return ReadBytesAndSize().Deserialize<T>();
        }

        public float ReadCompressedSingleInput()
        {
            return NetworkCrusher.DecompressInput(ReadByte());
        }

        public float ReadCompressedAngle()
        {
            return NetworkCrusher.DecompressAngle(ReadByte());
        }

        public Vector3 ReadCompressedPosition(bool bLocalChild = false)
        {
            int bits = bLocalChild ? 24 : 57;
            // The crusher moves bitPosition directly, so the bounds are checked here first: 24
            // bits for a local child, 57 otherwise.
            CheckBits(bits);
            return bLocalChild
                ? NetworkCrusher.DecompressPositionLocalChild(buffer, ref bitPosition)
                : NetworkCrusher.DecompressPosition(buffer, ref bitPosition);
        }

        public Quaternion ReadCompressedQuaternion(NetworkCrusherCompression compression)
        {
            switch (compression)
            {
                case NetworkCrusherCompression.HighCompression:
                    return NetworkCrusher.DecompressQuaternionHigh(buffer, ref bitPosition);
                case NetworkCrusherCompression.MidCompression:
                    return NetworkCrusher.DecompressQuaternionMed(buffer, ref bitPosition);
                case NetworkCrusherCompression.LowCompression:
                    return NetworkCrusher.DecompressQuaternionLow(buffer, ref bitPosition);
                default:
                    // Any other compression value reads four full floats, so the writer must use
                    // the same setting.
                    return ReadQuaternion();
            }
        }
    }
}
