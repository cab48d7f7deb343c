/*
 * Declares an empty component type that a GameObject can hold at most once.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class NPCWobblyEnableAnimator : MonoBehaviour
{
}
