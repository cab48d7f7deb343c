/*
 * Interpolation snapshot that holds a 16-bit unique id and a list of per-object transform sync
 * messages. Serialize writes the id and then the list, and Deserialize reads them back in the same
 * order.
 */
using System;
using UnityEngine;
using HawkNetworking;

public class WorldTransformsSyncMessage : InterpolationSnap, IHawkMessage, ICloneable
{
	public HawkMessageList<TransformsSyncMessage> transformMessages = new HawkMessageList<TransformsSyncMessage>();

	/// <summary>
	/// Fills an existing instance instead of allocating and clears its old list first. Each
	/// per-object message is cloned, so the copies get their own parent links.
	/// </summary>
	public object Clone(WorldTransformsSyncMessage reuse)
	{
		reuse.transformMessages.Clear();
		reuse.uniqueid = this.uniqueid;
		reuse.transformMessages.Capacity = this.transformMessages.Count;
		for (int i = 0; i < this.transformMessages.Count; ++i)
			reuse.transformMessages.Add(this.transformMessages[i].Clone() as TransformsSyncMessage);

		return reuse;
	}

	public object Clone()
	{
		WorldTransformsSyncMessage worldTransformsSync = new WorldTransformsSyncMessage();

		worldTransformsSync.uniqueid = this.uniqueid;
		worldTransformsSync.transformMessages.Capacity = this.transformMessages.Count;
		for (int i = 0; i < this.transformMessages.Count; ++i)
			worldTransformsSync.transformMessages.Add(this.transformMessages[i].Clone() as TransformsSyncMessage);

		return worldTransformsSync;
	}

	public void Deserialize(HawkNetReader reader)
	{
		uniqueid = reader.ReadUInt16();
		// Cleared first so entries from an earlier read do not remain.
		transformMessages.Clear();
		transformMessages.Deserialize(reader);
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write(uniqueid);
		transformMessages.Serialize(writer);
	}
}
