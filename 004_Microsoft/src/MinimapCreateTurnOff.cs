/*
 * An empty component that a GameObject can carry at most once.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class MinimapCreateTurnOff : MonoBehaviour
{
}
