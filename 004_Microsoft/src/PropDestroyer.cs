/*
 * Destroys the network object of any DynamicObject that GetComponentElseParent finds on a collider
 * entering this trigger.
 */
using UnityEngine;

public class PropDestroyer : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var dynamicObject = other.gameObject.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && dynamicObject.networkObject != null)
        {
            dynamicObject.networkObject.Destroy();
        }
    }
}
