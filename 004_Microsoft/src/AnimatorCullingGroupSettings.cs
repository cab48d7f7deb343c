/*
 * Serializable wrapper holding a single AnimatorCullingDistanceBand value.
 */
using System;
using UnityEngine;

[Serializable]
internal struct AnimatorCullingGroupSettings
{
	public AnimatorCullingDistanceBand distanceBand;
}
