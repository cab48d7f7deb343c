/// <summary>
/// Pairs a player character with a sleep level that the sleep area keeps between 0 and 1.
/// </summary>
public class DreamAlarmClockPlayerData
{
	public PlayerCharacter playerCharacter;

	public float sleepValue;
}
