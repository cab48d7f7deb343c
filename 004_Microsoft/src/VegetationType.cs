/// <summary>
/// Vegetation kinds stored as a byte, from Hedge as 0 to Hedge_Snow as 2.
/// </summary>
public enum VegetationType : byte
{
    Hedge,
    JungleFoliage,
    Hedge_Snow
}
