/*
 * Per-icon minimap record holding placement, sprite UV rectangle, visibility masks, category,
 * scale and ordering, plus optional texture and material overrides.
 */
using UnityEngine;

public struct MinimapIconData
{
	public Vector3 position;

	public float yRotation;

	public Vector4 spriteUV;

	/// <summary>
	/// PlayerVisibility is a bitmask, so one value can select several players.
	/// </summary>
	public PlayerVisibility playerVisibility;

	public MinimapCategory category;

	public PlayerVisibility clampedMinimap;

	public bool bUsingCameraRotation;

	public float iconScale;

	public bool bOverrideCategoryVisiblity;

	public float[] playerScaleOffsets;

	public int orderid;

	public bool bGlobalVisible;

	public int areaHashCode;

	public Texture texture;

	public Material overrideMaterial;

	public int overrideMaterialID;

	public bool bDisableHeightBand;
}
