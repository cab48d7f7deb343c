/*
 * When a collider belonging to a DynamicObject enters this trigger, the object is released from
 * all grabs, moved to the teleportTo pose, and given a force defined in that target's local space.
 */
using UnityEngine;

public class SewerCityPipeObjectTeleport : MonoBehaviour
{
    [SerializeField] private Transform teleportTo = null;
    [SerializeField] private Vector3 relativeForce;
    [SerializeField] private ForceMode forceMode;
    
    void OnTriggerEnter(Collider other)
    {
        DynamicObject dynamicObject = other.GetComponentInParent<DynamicObject>();
        if (dynamicObject && teleportTo)
        {
            dynamicObject.ForceUngrabAll();
            dynamicObject.transform.SetPositionAndRotation(teleportTo.position, teleportTo.rotation);
            // TransformVector converts relativeForce from teleportTo's local space to world space,
            // including its scale.
            dynamicObject.GetRigidbody().AddForce(teleportTo.TransformVector(relativeForce), forceMode);
        }
    }
}
