// Stand-in for emotitron.Compression (FloatCrusher): real quantisation of a float range into the bits the caller sets.
using System;

namespace emotitron.Compression
{
    public enum Axis
    {
        X,
        Y,
        Z,
        W,
        None
    }

    public enum TRSType
    {
        Position,
        Euler,
        Quaternion,
        Scale,
        Movement,
        Generic
    }

    /// <summary>
    /// Bit counts of the named presets (stand-in values).
    /// </summary>
    public enum BitPresets
    {
        Disabled = 0,
        Low = 6,
        Mid = 8,
        High = 12,
        Bits16 = 16
    }

    /// <summary>
    /// Quantises a float between min and max into a fixed number of bits. With AccurateCenter the
    /// top value is dropped, so the step count is even and the middle of the range is exact.
    /// </summary>
    public partial class FloatCrusher
    {
        private readonly int bits;
        private readonly float min;
        private readonly float max;
        private bool accurateCenter;

        public Axis axis;
        public TRSType TRSType;

        public FloatCrusher(int bits, float min, float max, Axis axis = Axis.None, TRSType trsType = TRSType.Generic, bool showEnableToggle = false)
        {
            if (bits < 1 || bits > 32)
                throw new ArgumentOutOfRangeException(nameof(bits));
            this.bits = bits;
            this.min = min;
            this.max = max;
            this.axis = axis;
            this.TRSType = trsType;
        }

        public FloatCrusher(BitPresets preset, float min, float max, Axis axis = Axis.None, TRSType trsType = TRSType.Generic, bool showEnableToggle = false)
            : this((int)preset, min, max, axis, trsType, showEnableToggle)
        {
        }

        public bool AccurateCenter
        {
            get { return accurateCenter; }
            set { accurateCenter = value; }
        }

        public int Bits
        {
            get { return bits; }
        }

        private uint Steps
        {
            get
            {
                ulong steps = (1UL << bits) - 1;
                if (accurateCenter && steps > 1)
                    steps -= 1;
                return (uint)steps;
            }
        }

        public uint Compress(float value)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            double range = (double)max - min;
            if (range <= 0)
                return 0;
            double normalized = (value - (double)min) / range;
            return (uint)Math.Round(normalized * Steps);
        }

        public float Decompress(uint compressed)
        {
            uint steps = Steps;
            if (compressed > steps) compressed = steps;
            return (float)(min + ((double)max - min) * compressed / steps);
        }

        public uint Write(float value, byte[] buffer, ref int bitposition)
        {
            uint c = Compress(value);
            BitIO.Write(c, buffer, ref bitposition, bits);
            return c;
        }

        public uint Read(byte[] buffer, ref int bitposition)
        {
            return (uint)BitIO.Read(buffer, ref bitposition, bits);
        }

        public float ReadAndDecompress(byte[] buffer, ref int bitposition)
        {
            return Decompress(Read(buffer, ref bitposition));
        }
    }

    /// <summary>
    /// Bits are packed least significant first, bit n of the stream being bit (n % 8) of byte n / 8.
    /// </summary>
    internal static class BitIO
    {
        public static void Write(ulong value, byte[] buffer, ref int bitposition, int bits)
        {
            for (int i = 0; i < bits; i++)
            {
                int byteIndex = bitposition >> 3;
                int bitIndex = bitposition & 7;
                if (((value >> i) & 1UL) != 0)
                    buffer[byteIndex] |= (byte)(1 << bitIndex);
                else
                    buffer[byteIndex] &= (byte)~(1 << bitIndex);
                bitposition++;
            }
        }

        public static ulong Read(byte[] buffer, ref int bitposition, int bits)
        {
            ulong value = 0;
            for (int i = 0; i < bits; i++)
            {
                int byteIndex = bitposition >> 3;
                int bitIndex = bitposition & 7;
                if ((buffer[byteIndex] & (1 << bitIndex)) != 0)
                    value |= 1UL << i;
                bitposition++;
            }
            return value;
        }
    }
}
