/// <summary>
/// Surface types stored as a byte, where General is 0 and the default value, while None sits at 9
/// rather than 0.
/// </summary>
public enum WobblySurface : byte
{
    General,
    Grass,
    Sand,
    Snow,
    Dirt,
    Water,
    JungleGrass,
    Coins,
    Squishy,
    None,
    Fish,
    Jelly,
    Ice,
    Metal,
    Carpet,
    Cloud,
    MetalGrill
}
