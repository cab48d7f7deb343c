/// <summary>
/// Two precision levels, with High at 0 and Low at 1.
/// </summary>
public enum PhysicsPrecisionMode
{
	High,
	Low
}
