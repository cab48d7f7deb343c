/*
 * An empty component that a GameObject can carry at most once.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class BakeMinimapIconManager : MonoBehaviour
{
}
