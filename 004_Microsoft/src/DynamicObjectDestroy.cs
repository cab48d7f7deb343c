/*
 * Base for handlers that DynamicObject runs on every receiver when it is destroyed.
 */
using UnityEngine;

public abstract class DynamicObjectDestroy : MonoBehaviour
{
    public abstract void OnDynamicObjectDestroy(DynamicObject dynamicObject);
}
