// Stand-in for emotitron.Compression (QuatCrusher): real smallest-three quaternion compression in the bits of the level set.
using System;
using UnityEngine;

namespace emotitron.Compression
{
    /// <summary>
    /// Total bits of one compressed quaternion (stand-in values).
    /// </summary>
    public enum CompressLevel
    {
        Disabled = 0,
        LowPrecision = 16,
        MedPrecision = 32,
        HiPrecision = 64
    }

    /// <summary>
    /// Smallest-three encoding: 2 bits name the largest component, the other three are quantised
    /// over [-1/sqrt2, 1/sqrt2] with (total - 2) / 3 bits each, on a grid centred on zero (so an
    /// unrotated quaternion comes back exact). The largest is rebuilt from unit length and taken
    /// positive (q and -q are the same rotation).
    /// </summary>
    public partial class QuatCrusher
    {
        private const float Range = 0.70710678f;

        private readonly CompressLevel level;
        private readonly int componentBits;

        public QuatCrusher(CompressLevel level, bool showEnableToggle = false, bool isStandalone = true)
        {
            this.level = level;
            componentBits = Math.Max(1, ((int)level - 2) / 3);
        }

        public CompressLevel CompressLevel
        {
            get { return level; }
        }

        public int Bits
        {
            get { return 2 + componentBits * 3; }
        }

        public void Write(Quaternion rotation, byte[] buffer, ref int bitposition)
        {
            float[] q = { rotation.x, rotation.y, rotation.z, rotation.w };
            float length = (float)Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            if (length > 0)
            {
                for (int i = 0; i < 4; i++)
                    q[i] /= length;
            }
            else
            {
                q[3] = 1;
            }

            int largest = 0;
            for (int i = 1; i < 4; i++)
            {
                if (Math.Abs(q[i]) > Math.Abs(q[largest]))
                    largest = i;
            }
            float sign = q[largest] < 0 ? -1f : 1f;

            BitIO.Write((ulong)largest, buffer, ref bitposition, 2);
            ulong half = (1UL << (componentBits - 1)) - 1;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest)
                    continue;
                float v = q[i] * sign;
                if (v < -Range) v = -Range;
                if (v > Range) v = Range;
                ulong c = (ulong)Math.Round(v / Range * half + half);
                BitIO.Write(c, buffer, ref bitposition, componentBits);
            }
        }

        public Quaternion Read(byte[] buffer, ref int bitposition)
        {
            int largest = (int)BitIO.Read(buffer, ref bitposition, 2);
            ulong half = (1UL << (componentBits - 1)) - 1;
            float[] q = new float[4];
            float sum = 0;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest)
                    continue;
                ulong c = BitIO.Read(buffer, ref bitposition, componentBits);
                q[i] = ((float)c - half) / half * Range;
                sum += q[i] * q[i];
            }
            q[largest] = (float)Math.Sqrt(Math.Max(0, 1 - sum));
            return new Quaternion(q[0], q[1], q[2], q[3]);
        }
    }
}
