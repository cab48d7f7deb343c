/*
 * Position and rotation snapshot for a pickup object reset.
 */
using UMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

internal struct NPCNavigationNode_PickupObjectReset
{
	public Vector3 position;

	public Quaternion rotation;
}
