/*
 * Ore spawn entry: a direct prefab and an addressable reference, a chance limited to 0–100 in the
 * inspector, and an editor color.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public struct MineOreGen
{
	[SerializeField]
	public MineBreakableOre orePrefab;

	[SerializeField]
	public AssetReference orePrefabReference;

	[SerializeField]
	[Range(0f, 100f)]
	public float chance;

	[SerializeField]
	public Color editorColor;
}
