/*
 * Empty component; it adds no behaviour of its own to its GameObject.
 */
using UnityEngine;

public class ProcessFlatternHierarchy : MonoBehaviour
{
}
