/*
 * A network message carrying a list of entered codes, written as a one-byte count followed by one
 * byte per code and read back in the same order.
 */
using System.Collections.Generic;
using HawkNetworking;

public class LabPCData : IHawkMessage
{
	public List<int> enteredCodes = new List<int>();
	public void Deserialize(HawkNetReader reader)
	{
		// Cleared first so that a reused instance holds only the received codes.
		enteredCodes.Clear();
		byte enteredCodeCount = reader.ReadByte();
		for (int i = 0; i < enteredCodeCount; i++)
		{
			enteredCodes.Add(reader.ReadByte());
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		// The count and the codes are cast to byte without checks, so only lists of up to 255
		// codes, each from 0 to 255, survive the round trip unchanged.
		writer.Write((byte)enteredCodes.Count);
		for (int i = 0; i < enteredCodes.Count; i++)
		{
			writer.Write((byte)enteredCodes[i]);
		}
	}
}
