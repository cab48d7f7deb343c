/*
 * Has no behaviour of its own; at most one per GameObject.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ObjectContainer : MonoBehaviour {
}
