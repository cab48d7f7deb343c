/*
 * Empty marker component, at most one per GameObject, with no behaviour of its own.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IgnoreProcessSceneChunkObject : MonoBehaviour
{

}
