using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Two lists, raw resources first, each with a one-byte count in front. Deserialize must read them
/// in the same order.
/// </summary>
public class ConstructionRecycleResourcesJobInformation : IHawkMessage
{
	public List<HawkNetworkBehaviour> rawResources = new List<HawkNetworkBehaviour>();

	public List<HawkNetworkBehaviour> resources = new List<HawkNetworkBehaviour>();

	public void Deserialize(HawkNetReader reader)
	{
		byte b = reader.ReadByte();
		this.rawResources.Clear();
		for (int i = 0; i < (int)b; i++)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
			// IDs that do not resolve on the receiver are skipped, so each list can come out
			// shorter than its count.
			if (hawkNetworkBehaviour)
			{
				this.rawResources.Add(hawkNetworkBehaviour);
			}
		}
		b = reader.ReadByte();
		this.resources.Clear();
		for (int j = 0; j < (int)b; j++)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour2 = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
			if (hawkNetworkBehaviour2)
			{
				this.resources.Add(hawkNetworkBehaviour2);
			}
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		// Each count is a single byte, so each list must hold at most 255 entries.
		byte b = (byte)this.rawResources.Count;
		writer.Write(b);
		for (int i = 0; i < (int)b; i++)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = this.rawResources[i];
			writer.Write(hawkNetworkBehaviour.networkObject.GetNetworkID());
		}
		b = (byte)this.resources.Count;
		writer.Write(b);
		for (int j = 0; j < (int)b; j++)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour2 = this.resources[j];
			writer.Write(hawkNetworkBehaviour2.networkObject.GetNetworkID());
		}
	}
}
