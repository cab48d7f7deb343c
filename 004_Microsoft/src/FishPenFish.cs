/*
 * Serializable pairing of a fish's animator with its parent transform.
 */
using System;
using UnityEngine;

[Serializable]
public struct FishPenFish
{
	public Animator animator;

	public Transform parent;
}
