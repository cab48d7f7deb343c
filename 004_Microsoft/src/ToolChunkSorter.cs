/*
 * Runs in edit mode but only stores mesh-combine, collider-confirmation and WobblyHoliday
 * settings.
 */
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class ToolChunkSorter : MonoBehaviour {

	[SerializeField]
	private bool bCombineMesh = true;

	[SerializeField]
	private bool bConfirmedMeshCollider;

	[SerializeField]
	private WobblyHoliday wobblyHoliday;
	
}
