/*
 * Network message with transform updates for one network object: a packed object id, a 2-bit
 * rotation compression mode and a list of transform messages. Each transform message keeps a
 * parent link back to the message that holds it. Serialize and Deserialize must keep this field
 * order.
 */
using System;
using UnityEngine;
using HawkNetworking;

public class TransformsSyncMessage : IHawkMessage, ICloneable
{
	public uint networkObjectid = 0;

	public NetworkCrusherCompression rotationCompression;

	public HawkMessageListCustomBit<TransformMessage> transformsMessages = new HawkMessageListCustomBit<TransformMessage>(10, 4);


	/// <summary>
	/// Created once in the constructor and reused by every Deserialize to set each element's parent
	/// as it is read.
	/// </summary>
	private ActionRef<TransformMessage> preDeserialize;

	public TransformsSyncMessage()
	{
		this.preDeserialize = new ActionRef<TransformMessage>(this.PreDeserialize);
	}

	public object Clone()
	{
		TransformsSyncMessage transformsSync = new TransformsSyncMessage();
		transformsSync.networkObjectid = this.networkObjectid;
		transformsSync.rotationCompression = this.rotationCompression;

		// Pre-sized to the source count so the copy loop does not grow the list.
		transformsSync.transformsMessages.Capacity = transformsMessages.Count;
		for (int i = 0; i < this.transformsMessages.Count; ++i)
		{
			TransformMessage transform = this.transformsMessages[i];
			// Each copied element is pointed at the clone rather than at this message.
			transform.parent = transformsSync;
			transformsSync.transformsMessages.Add(transform);
		}

		return transformsSync;
	}

	void PreDeserialize(ref TransformMessage message)
	{
		message.parent = this;
	}

	public void Deserialize(HawkNetReader reader)
	{
		this.networkObjectid = reader.ReadPackedUInt32();

		// Two bits hold only the values 0 to 3 of the compression enum.
		this.rotationCompression = (NetworkCrusherCompression)reader.ReadByte(2);
		this.transformsMessages.Clear();
		this.transformsMessages.Deserialize(reader, this.preDeserialize);
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WritePackedUInt32(this.networkObjectid);

		writer.Write((byte)this.rotationCompression, 2);
		this.transformsMessages.Serialize(writer);
	}
}
