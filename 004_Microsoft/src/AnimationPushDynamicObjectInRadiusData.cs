/*
 * Serializable record pairing a key with a push origin, radius, force and direction transform.
 */
using System;
using UnityEngine;

[Serializable]
internal struct AnimationPushDynamicObjectInRadiusData
{
	public string key;

	public Transform transform;

	public float radius;

	public float force;

	public Transform forceDirection;
}
