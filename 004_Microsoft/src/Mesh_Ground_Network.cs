/*
 * Wire format for ground impacts. Each entry packs an impact value and a pixel position, and the
 * packet prefixes the list with a one-byte count.
 */
using System.Collections.Generic;
using HawkNetworking;
public struct MeshGroundImpact : IHawkMessage
{
	public int impact;
	public int pixelX;
	public int pixelY;

	public void Deserialize(HawkNetReader reader)
	{
		impact = reader.ReadByte();
		pixelX = reader.ReadUInt16();
		pixelY = reader.ReadUInt16();
	}

	public void Serialize(HawkNetWriter writer)
	{
		// Values are truncated to their wire size: impact to 0-255 and pixels to 0-65535, so a
		// pixelX of 70000 arrives as 4464.
		writer.Write((byte)impact);
		writer.Write((ushort)pixelX);
		writer.Write((ushort)pixelY);
	}
}

public class MeshGroundUpdatePacket : IHawkMessage
{
	public List<MeshGroundImpact> impactPixels = new List<MeshGroundImpact>();

	public void Deserialize(HawkNetReader reader)
	{
		byte count = reader.ReadByte();
		impactPixels.Clear();
		impactPixels.Capacity = count;

		for (int i = 0; i < count; ++i)
		{
			impactPixels.Add(reader.ReadHawkMessage<MeshGroundImpact>());
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		if (impactPixels.Count >= 255)
		{
			UnityEngine.Debug.LogError("This ground update packet is too big");
		}

		// The byte count caps the list at 254 entries; with 300 impacts, the error is logged and
		// only the first 254 are written.
		int count = impactPixels.Count >= 255 ? 254 : impactPixels.Count;
		writer.Write((byte)count);
		for (int i = 0; i < count; ++i)
		{
			writer.Write(impactPixels[i]);
		}
	}
}
