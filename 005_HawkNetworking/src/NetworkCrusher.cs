/*
 * Packs transform values into a shared byte buffer, or into small integers, using static crushers
 * from emotitron.Compression, each with a fixed bit count and value range. The buffer methods
 * write at the bit offset passed by ref and advance it, so several values can be packed back to
 * back. A reader must call the matching decompressor, with the same crusher, in the same order to
 * get them back. Each Compress and Decompress pair with the same suffix uses the same crusher, so
 * only such pairs round-trip.
 */
using emotitron.Compression;
using UnityEngine;

public class NetworkCrusher
{
    /// <summary>
    /// 19 bits per axis over -2000 to 2000 gives a step of about 4000 / 2^19 ≈ 0.0076 units, and 57
    /// bits for a full position.
    /// </summary>
    static FloatCrusher xPosCrusher = new FloatCrusher(19, -2000, 2000, Axis.X, TRSType.Position, false) { AccurateCenter = true };
    static FloatCrusher yPosCrusher = new FloatCrusher(19, -2000, 2000, Axis.Y, TRSType.Position, false) { AccurateCenter = true };
    static FloatCrusher zPosCrusher = new FloatCrusher(19, -2000, 2000, Axis.Z, TRSType.Position, false) { AccurateCenter = true };
    /// <summary>
    /// 8 bits over -10 to 10, used for child-local offsets: a step of about 20 / 256 ≈ 0.08 units,
    /// 24 bits per vector.
    /// </summary>
    static FloatCrusher x10PosCrusher = new FloatCrusher(8, -10, 10, Axis.X, TRSType.Position, false) { AccurateCenter = true };
    static FloatCrusher y10PosCrusher = new FloatCrusher(8, -10, 10, Axis.Y, TRSType.Position, false) { AccurateCenter = true };
    static FloatCrusher z10PosCrusher = new FloatCrusher(8, -10, 10, Axis.Z, TRSType.Position, false) { AccurateCenter = true };

    /// <summary>
    /// 16 bits per axis, which is why CompressScale can store each value in a ushort; the step is
    /// about 200 / 65536 ≈ 0.003.
    /// </summary>
    static FloatCrusher xScaleCrusher = new FloatCrusher(16, -100, 100, Axis.X, TRSType.Scale, false) { AccurateCenter = true };
    static FloatCrusher yScaleCrusher = new FloatCrusher(16, -100, 100, Axis.Y, TRSType.Scale, false) { AccurateCenter = true };
    static FloatCrusher zScaleCrusher = new FloatCrusher(16, -100, 100, Axis.Z, TRSType.Scale, false) { AccurateCenter = true };

    /// <summary>
    /// 6 bits over -1 to 1, a step of about 0.03; one instance serves all three axes in
    /// CompressVector3Input, 18 bits in total.
    /// </summary>
    static FloatCrusher inputCrusher = new FloatCrusher(6, -1, 1, Axis.None, TRSType.Movement, false) { AccurateCenter = true };

    static QuatCrusher quatHiPrecisionCrusher = new QuatCrusher(CompressLevel.HiPrecision, false, true);
    static QuatCrusher quatMedPrecisionCrusher = new QuatCrusher(CompressLevel.MedPrecision, false, true);
    static QuatCrusher quatLowPrecisionCrusher = new QuatCrusher(CompressLevel.LowPrecision, false, true);

    static FloatCrusher angleCrusher = new FloatCrusher(BitPresets.Mid, -360, 360f, Axis.None, TRSType.Movement, false) { AccurateCenter = true };

    public static void CompressQuaternionLow(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatHiPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static void CompressQuaternionMed(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatMedPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static void CompressQuaternionHigh(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatLowPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionLow(byte[] buffer, ref int bitPosition)
    {
        return quatHiPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionMed(byte[] buffer, ref int bitPosition)
    {
        return quatMedPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionHigh(byte[] buffer, ref int bitPosition)
    {
        return quatLowPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    /// <summary>
    /// Writes x, y and z in that order; DecompressPositionLocalChild reads them back in the same
    /// order.
    /// </summary>
    public static void CompressPositionLocalChild(Vector3 input, byte[] buffer, ref int position)
    {
        x10PosCrusher.Write(input.x, buffer, ref position);
        y10PosCrusher.Write(input.y, buffer, ref position);
        z10PosCrusher.Write(input.z, buffer, ref position);
    }

    public static void CompressVector3Input(Vector3 input, byte[] buffer, ref int position)
    {
        inputCrusher.Write(input.x, buffer, ref position);
        inputCrusher.Write(input.y, buffer, ref position);
        inputCrusher.Write(input.z, buffer, ref position);
    }

    /// <summary>
    /// Advances position by 19 bits per axis, 57 in total, which the reader must match exactly.
    /// </summary>
    public static void CompressPosition(Vector3 input, byte[] buffer, ref int position)
    {
        xPosCrusher.Write(input.x, buffer, ref position);
        yPosCrusher.Write(input.y, buffer, ref position);
        zPosCrusher.Write(input.z, buffer, ref position);
    }

    /// <summary>
    /// Object initializer assignments run in textual order, so x, y and z are read in the order
    /// they were written.
    /// </summary>
    public static Vector3 DecompressVector3Input(byte[] buffer, ref int position)
    {
        return new Vector3
        {
            x = inputCrusher.ReadAndDecompress(buffer, ref position),
            y = inputCrusher.ReadAndDecompress(buffer, ref position),
            z = inputCrusher.ReadAndDecompress(buffer, ref position)
        };
    }

    public static Vector3 DecompressPosition(byte[] buffer, ref int position)
    {
        return new Vector3
        {
            x = xPosCrusher.ReadAndDecompress(buffer, ref position),
            y = yPosCrusher.ReadAndDecompress(buffer, ref position),
            z = zPosCrusher.ReadAndDecompress(buffer, ref position)
        };
    }

    public static Vector3 DecompressPositionLocalChild(byte[] buffer, ref int position)
    {
        return new Vector3
        {
            x = x10PosCrusher.ReadAndDecompress(buffer, ref position),
            y = y10PosCrusher.ReadAndDecompress(buffer, ref position),
            z = z10PosCrusher.ReadAndDecompress(buffer, ref position)
        };
    }

    /// <summary>
    /// Returns the crushed x, y and z as a three-element array, the exact layout DecompressScale
    /// indexes.
    /// </summary>
    public static ushort[] CompressScale(Vector3 scale)
    {
        return new ushort[3]
        {
            (ushort)xScaleCrusher.Compress(scale.x),
            (ushort)yScaleCrusher.Compress(scale.y),
            (ushort)zScaleCrusher.Compress(scale.z)
        };
    }

    public static Vector3 DecompressScale(ushort[] compressed)
    {
        return new Vector3(xScaleCrusher.Decompress(compressed[0]), yScaleCrusher.Decompress(compressed[1]), zScaleCrusher.Decompress(compressed[2]));
    }

    /// <summary>
    /// 6 bits fit in the byte, so results range from 0 to 63.
    /// </summary>
    public static byte CompressInput(float input)
    {
        return (byte)inputCrusher.Compress(input);
    }

    public static float DecompressInput(byte compressed)
    {
        return inputCrusher.Decompress(compressed);
    }

    public static byte CompressAngle(float angle)
    {
        return (byte)angleCrusher.Compress(angle);
    }

    public static float DecompressAngle(byte compressed)
    {
        return angleCrusher.Decompress(compressed);
    }
}
