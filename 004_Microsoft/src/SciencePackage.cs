/*
 * Packs three science enum values into a network message of one byte each. The three fields are
 * read back in the same order they are written. Two packages compare equal when all three fields
 * match.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public struct SciencePackage : IHawkMessage
{
    public ScienceLiquid scienceLiquid;
    public ScienceOre scienceOre;
    public ScienceVegitable scienceVegitable;

    /// <summary>
    /// The read order must mirror Serialize, or the bytes land in the wrong fields.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        scienceLiquid = (ScienceLiquid)reader.ReadByte();
        scienceOre = (ScienceOre)reader.ReadByte();
        scienceVegitable = (ScienceVegitable)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)scienceLiquid);
        writer.Write((byte)scienceOre);
        writer.Write((byte)scienceVegitable);
    }

    /// <summary>
    /// A boxed package with the same three values is equal. Any other object, including null, gives
    /// false.
    /// </summary>
    public override bool Equals(object obj)
    {
        if(obj is SciencePackage)
        {
            SciencePackage s = (SciencePackage)obj;
            if(s.scienceLiquid != scienceLiquid) return false;
            if(s.scienceOre != scienceOre) return false;
            if(s.scienceVegitable != scienceVegitable) return false;

            return true;
        }
        return false;
    }
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
    public override string ToString()
    {
        return base.ToString();
    }

    /// <summary>
    /// Both operators go through Equals, which boxes the right-hand package.
    /// </summary>
    public static bool operator == (SciencePackage p, SciencePackage p2)
    {
        return p.Equals(p2);
    }

    public static bool operator != (SciencePackage p, SciencePackage p2)
    {
        return !p.Equals(p2);
    }
}
