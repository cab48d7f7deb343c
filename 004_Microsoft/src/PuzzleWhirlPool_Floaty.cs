/*
 * Holds a path baked from a parent's child positions, plus a networked floaty whose animator runs
 * only on the server.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class PuzzleCaveWhirlPoolFloatyPath
{
	public Transform nodeParent;

	[NonSerialized]
	public Vector3[] bakedNodes;

	public void Bake()
	{
		// Bake snapshots world positions in child order; later node moves show only after Bake
		// runs again.
		bakedNodes = new Vector3[nodeParent.childCount];
		for (int i = 0; i < bakedNodes.Length; i++)
		{
			bakedNodes[i] = nodeParent.GetChild(i).transform.position;
		}
	}
}
public class PuzzleCaveWhirlPoolFloaty : HawkNetworkBehaviour
{
	[SerializeField]
	private Animator animator;

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (animator)
		{
			animator.enabled = networkObject.IsServer();
		}
	}
}
