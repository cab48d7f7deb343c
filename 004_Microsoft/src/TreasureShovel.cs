/*
 * Plays a dig particle that matches the ground under the shovel. A downward raycast of up to 5
 * units finds the surface, taken from the terrain layer at this position or from a
 * WobblySurfaceMaterial on the hit collider, and otherwise General. The first TreasureShovelData
 * with that surface and a set prefab wins; if none matches, the default prefab plays.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TreasureShovelData
{
	public WobblySurface wobblySurface;

	public BaseParticle digParticlePrefab;
}

public class TreasureShovel : MonoBehaviour
{
	[SerializeField]
	private List<TreasureShovelData> treasureShovelDatas = new List<TreasureShovelData>();

	[SerializeField]
	private BaseParticle defaultShovelDigPrefab;

	[SerializeField]
	private Transform particleTransform;

	public void Dig()
	{
		// Without a particle transform nothing is played, including the default.
		if (!particleTransform)
		{
			return;
		}
		WobblySurface wobblySurface = WobblySurface.General;
		// int.MaxValue as the layer mask covers every layer except layer 31, and triggers are
		// ignored; a miss leaves the surface as General.
		if (Physics.Raycast(transform.position, Vector3.down, out var hitInfo, 5f, int.MaxValue, QueryTriggerInteraction.Ignore))
		{
			if (hitInfo.collider.TryGetComponent<Terrain>(out var terrain))
			{
				TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
				wobblySurface = UnitySingleton<TerrainLayerSurfaceManager>.Instance.GetWobblySurface(terrainLayer);
			}
			else
			{
				if (hitInfo.collider.TryGetComponent<WobblySurfaceMaterial>(out var surfaceMaterial))
				{
					wobblySurface = surfaceMaterial.GetWobblySurface();
				}
				else
				{
					wobblySurface = WobblySurface.General;
				}
			}
		}
		for (int i = 0; i < treasureShovelDatas.Count; i++)
		{
			if (treasureShovelDatas[i].wobblySurface == wobblySurface && treasureShovelDatas[i].digParticlePrefab)
			{
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(treasureShovelDatas[i].digParticlePrefab, particleTransform.position, particleTransform.rotation, 1f, SoundRoom.None);
				return;
			}
		}
		if (defaultShovelDigPrefab)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(defaultShovelDigPrefab, particleTransform.position, particleTransform.rotation, 1f, SoundRoom.None);
		}
	}
}
