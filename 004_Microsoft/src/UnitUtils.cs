/// <summary>Unit conversions.</summary>
public static class UnitUtils
{
    /// <summary>Metres per second to miles per hour.</summary>
    public const float MSTOMPH = 2.23693629f;
}
