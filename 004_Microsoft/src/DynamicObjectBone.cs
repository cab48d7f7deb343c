/*
 * Forwards collisions on a child bone to the DynamicObject found in its parents at Awake, so hits
 * on any bone reach that object; if none is found, collisions are dropped.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DynamicObjectBone : MonoBehaviour
{
    DynamicObject dynamicObject;

    void Awake()
    {
        dynamicObject = GetComponentInParent<DynamicObject>();
    }

    void OnCollisionEnter(Collision collision)
    {
        if (dynamicObject)
        {
            dynamicObject.OnExternalCollisionEnter(collision);
        }
    }
}
