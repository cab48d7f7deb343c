/// <summary>
/// A limit spawner for DynamicObject that adds no code of its own, and whose object must also carry
/// a GUIDComponent.
/// </summary>
[UnityEngine.RequireComponent(typeof(GUIDComponent))]
public class DynamicObjectLimitSpawner : TypeObjectLimitSpawner<DynamicObject>
{
}
