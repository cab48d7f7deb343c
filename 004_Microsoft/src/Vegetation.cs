/*
 * Reports any rigidbody entering this trigger to the vegetation manager, passing the vegetation
 * type, this position and the body's speed.
 */
using UMod;
using UnityEngine;

[DisallowMultipleComponent]
public class Vegetation : MonoBehaviour
{
    [SerializeField]
    VegetationType vegetationType;
    private void OnTriggerEnter(Collider other)
    {
        if(other.attachedRigidbody)
        {
            UnitySingleton<VegetationManager>.Instance?.Interact(vegetationType, transform.position, other.attachedRigidbody.velocity.magnitude);
        }
    }
}
