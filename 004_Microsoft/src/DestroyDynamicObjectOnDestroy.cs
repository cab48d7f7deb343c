/// <summary>
/// Tracks DynamicObject components in the trigger and destroys them along with it.
/// </summary>
public class DestroyDynamicObjectOnDestroy : DestroyTypeOnDestroy<DynamicObject>
{
}
