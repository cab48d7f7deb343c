using ModWobblyLife;

/// <summary>
/// Something an explosion acts on; it receives the blast's data.
/// </summary>
public interface IExplode
{
    void Explode(ExplodeData data);
}
