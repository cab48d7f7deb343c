/// <summary>
/// Marker for objects a vehicle breaks on impact; its presence alone carries meaning.
/// </summary>
public interface IDestructable
{
}
