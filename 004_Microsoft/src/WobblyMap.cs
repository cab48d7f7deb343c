/*
 * Holds the map bake settings and a singleton that manages map display. The singleton keeps a list
 * of loaded map data, updated through AddMap and RemoveMap, and a per-player list of area hash
 * codes. Before each minimap camera culls, every loaded map is checked against that camera's
 * player. The default map object stays active unless a map containing the player says it should be
 * hidden. The singleton also creates map cameras for players and exposes its renderers, anchor and
 * bake settings.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;



[Serializable]
public class WobblyMapBakeSettings
{
	[Range(0.0f, 1.0f)]
	public float saturationOffset = 0.0f;
	public float brightnessValue = 1.0f;
	[Range(0.0f, 1.0f)]
	public float shadowThreshold = 0.7f;
	public float dayNightCycleLightIntensity = 1.0f;
	public bool bCutoutWater = true;
}



[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Default, true)]
public class WobblyMap : UnitySingleton<WobblyMap>
{
	private List<WobblyMapDataScriptableObject> loadedMaps = new List<WobblyMapDataScriptableObject>();
	/// <summary>
	/// Area hash codes per player; the same code can appear more than once if an area is added
	/// twice.
	/// </summary>
	private Dictionary<PlayerController, List<int>> loadedAreas = new Dictionary<PlayerController, List<int>>();

	// ---------------

	[SerializeField]
	private MapCamera mapCameraPrefab;
	[SerializeField]
	private Transform cameraStartTransform;
	[SerializeField]
	private Transform anchorTransform;
	[SerializeField]
	private GameObject defaultMapGameObject;

	[SerializeField]
	private WobblyMapBakeSettings bakeSettings;

	private Renderer[] mapRenderers;

	// ---------------

	public MapCamera CreateMapCamera(PlayerController playerController)
	{
		if (mapCameraPrefab)
		{
			// Parented under the start transform, then local position and rotation are zeroed so
			// the camera sits exactly on it.
			MapCamera mapCamera = Instantiate(mapCameraPrefab, cameraStartTransform, true);

			if (mapCamera)
			{
				mapCamera.transform.localPosition = Vector3.zero;
				mapCamera.transform.localRotation = Quaternion.identity;
				mapCamera.SetPlayerController(playerController);
				return mapCamera;
			}
		}

		return null;
	}

	protected override void Awake()
	{
		base.Awake();

		mapRenderers = GetComponentsInChildren<Renderer>(true);
		// Renderers are sorted by world height, lowest first.
		Array.Sort(mapRenderers, (lhs, rhs) => { return lhs.transform.position.y.CompareTo(rhs.transform.position.y); });

		if (MinimapCameraManager.Instance)
		{
			// Hooked once in Awake and unhooked in OnDestroy, so this lasts for the object's whole
			// lifetime.
			MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned += OnMinimapCameraAssigned;
			MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned += OnMinimapCameraUnassigned;
		}
	}

	private void OnDestroy()
	{
		if (MinimapCameraManager.InstanceExists)
		{
			MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned -= OnMinimapCameraAssigned;
			MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned -= OnMinimapCameraUnassigned;
		}
	}

	// ---------------

	private void OnMinimapCameraAssigned(MinimapCamera minimapCamera)
	{
		minimapCamera.onPreCull += OnMinimapCameraPreCull;
	}

	private void OnMinimapCameraUnassigned(MinimapCamera minimapCamera)
	{
		minimapCamera.onPreCull -= OnMinimapCameraPreCull;
	}

	private void OnMinimapCameraPreCull(MinimapCamera minimapCamera)
	{
		PlayerController playerController = minimapCamera.GetPlayerController();
		bool bShowDefaultMap = true;

		// There is no early exit, so every map's MakeVisibleIfContains runs each time the camera
		// culls.
		for (int i = 0; i < loadedMaps.Count; i++)
		{
			WobblyMapDataScriptableObject mapData = loadedMaps[i];

			if (mapData.MakeVisibleIfContains(playerController))
			{
				// One containing map that opts out is enough. Example: maps A and B both contain
				// the player, and only B opts out, so the default map is hidden.
				if (!mapData.ShouldShowDefaultMap())
				{
					bShowDefaultMap = false;
				}
			}
		}

		if (defaultMapGameObject)
		{
			defaultMapGameObject.SetActive(bShowDefaultMap);
		}
	}

	// ---------------

	public void AddMap(WobblyMapDataScriptableObject mapData)
	{
		loadedMaps.Add(mapData);
	}

	public void RemoveMap(WobblyMapDataScriptableObject mapData)
	{
		loadedMaps.Remove(mapData);
	}

	// ---------------

	public void AddToArea(PlayerController playerController, WobblyMapDataScriptableObject mapData)
	{
		if (!loadedAreas.TryGetValue(playerController, out List<int> areaHashCodes))
		{
			areaHashCodes = new List<int>();
			loadedAreas.Add(playerController, areaHashCodes);
		}

		// A duplicate code is added again, and RemoveFromArea removes only one occurrence per
		// call.
		areaHashCodes.Add(mapData.GetAreaHashCode());
	}

	public void RemoveFromArea(PlayerController playerController, WobblyMapDataScriptableObject mapData)
	{
		if (loadedAreas.TryGetValue(playerController, out List<int> areaHashCodes))
		{
			if (areaHashCodes.Remove(mapData.GetAreaHashCode()))
			{
				if (areaHashCodes.Count == 0)
				{
					// The player's entry is dropped with its last code, after which GetLoadedAreas
					// returns null.
					loadedAreas.Remove(playerController);
				}
			}
		}
	}

	public List<int> GetLoadedAreas(PlayerController playerController)
	{
		if (loadedAreas.TryGetValue(playerController, out List<int> areaHashCodes))
		{
			// Returns the stored list itself, so a caller's changes alter this object's state.
			return areaHashCodes;
		}

		return null;
	}

	public Renderer[] GetMapRenderers()
	{
		return mapRenderers;
	}

	public Transform GetAnchorTransform()
	{
		return anchorTransform;
	}

	public WobblyMapBakeSettings GetBakeSettings()
	{
		return bakeSettings;
	}
}
