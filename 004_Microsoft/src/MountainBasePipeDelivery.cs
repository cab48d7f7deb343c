using System;
using UnityEngine;

/// <summary>
/// The delivery pipe of the science lab: on the server, a dynamic object put into its trigger is
/// reported through onDelivery and then taken away (destroyed).
/// </summary>
public class MountainBasePipeDelivery : MonoBehaviour
{
    public Action<DynamicObject> onDelivery;

    private void OnTriggerEnter(Collider other)
    {
        if (!other)
        {
            return;
        }

        DynamicObject dynamicObject = other.gameObject.GetComponentElseParent<DynamicObject>();
        if (!dynamicObject || dynamicObject.networkObject == null || !dynamicObject.networkObject.IsServer())
        {
            return;
        }

        onDelivery?.Invoke(dynamicObject);
        dynamicObject.networkObject.Destroy();
    }
}
