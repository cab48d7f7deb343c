/*
 * Network message carrying one moving flag, written and read as a single boolean.
 */
using HawkNetworking;

internal struct RollerCoasterUpdate : IHawkMessage
{
	public bool bMoving;

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write(bMoving);
	}

	public void Deserialize(HawkNetReader reader)
	{
		bMoving = reader.ReadBoolean();
	}
}
