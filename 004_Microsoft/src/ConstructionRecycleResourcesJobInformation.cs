/*
 * A network message listing two sets of network objects, raw resources and resources. Serialize
 * writes each list as a one-byte count followed by one network ID per entry, raw resources first,
 * and Deserialize reads them back in that same order into cleared lists.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ConstructionRecycleResourcesJobInformation : IHawkMessage
{
	public List<HawkNetworkBehaviour> rawResources = new List<HawkNetworkBehaviour>();

	public List<HawkNetworkBehaviour> resources = new List<HawkNetworkBehaviour>();

	public void Deserialize(HawkNetReader reader)
	{
		byte count = reader.ReadByte();
		this.rawResources.Clear();
		for (int i = 0; i < count; i++)
		{
			HawkNetworkBehaviour rawResource = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
			// IDs not found on this client are dropped, so a list can end up shorter than its
			// count; every ID is still read, which keeps the second count aligned.
			if (rawResource)
			{
				this.rawResources.Add(rawResource);
			}
		}
		count = reader.ReadByte();
		this.resources.Clear();
		for (int j = 0; j < count; j++)
		{
			HawkNetworkBehaviour resource = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
			if (resource)
			{
				this.resources.Add(resource);
			}
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		byte count = (byte)this.rawResources.Count;
		writer.Write(count);
		for (int i = 0; i < count; i++)
		{
			HawkNetworkBehaviour rawResource = this.rawResources[i];
			writer.Write(rawResource.networkObject.GetNetworkID());
		}
		count = (byte)this.resources.Count;
		writer.Write(count);
		for (int j = 0; j < count; j++)
		{
			HawkNetworkBehaviour resource = this.resources[j];
			writer.Write(resource.networkObject.GetNetworkID());
		}
	}
}
