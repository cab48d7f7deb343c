/// <summary>
/// The effect of an explosion: a particle played once where something blew up.
/// </summary>
public class ExplosionParticle : BaseParticle
{
}
