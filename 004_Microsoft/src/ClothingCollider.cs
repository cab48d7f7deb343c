/*
 * Declares a component type that has no fields or behaviour of its own.
 */
using UnityEngine;

public class ClothingCollider : MonoBehaviour
{

}
