/*
 * Makes the base character trigger networked by setting bIsNetworked after base Awake. Also
 * defines a message that carries character network IDs as a byte count followed by one uint32
 * each.
 */
using HawkNetworking;
using UnityEngine;

public class WobblyPlayerCharacterTrigger : WobblyPlayerCharacterTriggerBase
{
	protected override void Awake()
	{
		base.Awake();
		// Set after base.Awake, so this value replaces whatever base Awake assigned.
		bIsNetworked = true;
	}
}

public class WobblyPlayerCharacterTriggerData : IHawkMessage
{
	public System.Collections.Generic.List<uint> charactersNetworkids = new System.Collections.Generic.List<uint>();

	public void Deserialize(HawkNetReader reader)
	{
		// One count byte limits a message to 0 to 255 IDs.
		byte charactersCount = reader.ReadByte();

		charactersNetworkids.Clear();
		for (int i = 0; i < charactersCount; i++)
		{
			charactersNetworkids.Add(reader.ReadUInt32());
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		byte charactersCount = (byte)charactersNetworkids.Count;
		writer.Write(charactersCount);
		for (int i = 0; i < charactersCount; i++)
		{
			writer.Write(charactersNetworkids[i]);
		}
	}
}
