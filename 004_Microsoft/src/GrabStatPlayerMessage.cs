/*
 * Network message holding a character's network id and a left-hand flag, with value equality over
 * both fields.
 */
using HawkNetworking;

public struct GrabStatPlayerMessage : IHawkMessage
{
	public uint characterNetworkid;

	public bool bLeftHand;

	/// <summary>
	/// Must read in the same order Serialize writes, the uint id then the boolean; reordering
	/// either side breaks the wire format.
	/// </summary>
	public void Deserialize(HawkNetReader reader)
	{
		characterNetworkid = reader.ReadUInt32();
		bLeftHand = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write(characterNetworkid);
		writer.Write(bLeftHand);
	}
    public static bool operator !=(GrabStatPlayerMessage message, GrabStatPlayerMessage compare)
    {
        return !(message == compare);
    }

    public static bool operator ==(GrabStatPlayerMessage message, GrabStatPlayerMessage compare)
    {
        return message.bLeftHand == compare.bLeftHand && message.characterNetworkid == compare.characterNetworkid;
    }

    public override bool Equals(object obj)
    {
        if (obj is GrabStatPlayerMessage)
        {
			return (GrabStatPlayerMessage)obj == this;
        }
        // Objects of other types fall back to the base value-type comparison.
        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
