/*
 * Network message packing rotation as a compressed angle and progress and cementSpeed as
 * compressed inputs; both sides rely on Deserialize reading the fields in Serialize's order.
 */
using HawkNetworking;

public struct ConstructionRecycleMachineMixerInputData : IHawkMessage
{
	public float rotation;

	public float progress;

	public float cementSpeed;

	public void Deserialize(HawkNetReader reader)
	{
		rotation = reader.ReadCompressedAngle();
		progress = reader.ReadCompressedSingleInput();
		cementSpeed = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedAngle(rotation);
		writer.WriteCompressedInput(progress);
		writer.WriteCompressedInput(cementSpeed);
	}
}
