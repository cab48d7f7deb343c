/// <summary>
/// Network message that carries the lobby's arcade mode, active mod ID, official mode index and map
/// index. Deserialize applies an incoming message only when its updateIndex is greater than the one
/// held, so repeated or older updates leave the fields unchanged.
/// </summary>
[System.Serializable]
public class ArcadeLobbyInfoData : HawkNetworking.IHawkMessage
{
	public short updateIndex;

	public ArcadeMode arcadeMode;

	public string activeModID;
	/// <summary>
	/// -1 marks no official mode or map selected.
	/// </summary>
	public int officalArcadeModeIndex = -1;
	public int mapIndex = -1;

	public void Deserialize(HawkNetworking.HawkNetReader reader)
	{
		short nextUpdateIndex = reader.ReadInt16();
		if (nextUpdateIndex > updateIndex)
        {
			updateIndex = nextUpdateIndex;
			arcadeMode = ((ArcadeMode)reader.ReadByte());
			activeModID = reader.ReadString();
			officalArcadeModeIndex = reader.ReadInt32();
			mapIndex = reader.ReadInt32();
		}
	}

	public void Serialize(HawkNetworking.HawkNetWriter writer)
	{
		writer.Write(updateIndex);
		writer.Write((byte)arcadeMode);
		writer.Write(activeModID);
		writer.Write(officalArcadeModeIndex);
		writer.Write(mapIndex);
	}

	public bool IsValid()
	{
		// Valid when either a mod ID is set or an official mode index has been chosen.
		return !string.IsNullOrEmpty(activeModID) || officalArcadeModeIndex != -1;
	}
}
