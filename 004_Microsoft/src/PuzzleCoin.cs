/*
 * Empty marker component that carries no data or behaviour of its own.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCoin : MonoBehaviour
{
}
