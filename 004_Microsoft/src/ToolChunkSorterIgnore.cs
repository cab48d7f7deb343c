/*
 * An empty marker component with no fields or behaviour.
 */
using UnityEngine;

public class ToolChunkSorterIgnore : MonoBehaviour {
}
