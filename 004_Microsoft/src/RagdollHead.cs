/*
 * Empty component; DisallowMultipleComponent allows one per GameObject.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollHead : MonoBehaviour
{
}
