/*
 * Pairs a running coroutine with a collider's starting local position.
 */
using UnityEngine;

public struct ConstructionResourceBagPlacementColliderFix
{
	public Coroutine coroutine;

	public Vector3 colliderStartLocalPos;
}
