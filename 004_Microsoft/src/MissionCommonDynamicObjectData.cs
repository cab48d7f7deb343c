/*
 * Describes one kind of deliverable dynamic object. `Contains` decides whether a networked object
 * counts: it needs a matching GUID component in its children when `requiredGUIDStr` is set, and
 * its asset id must match one of `dynamicObjectPrefabs`. `HasRequirementsBeenMet` requires every
 * listed requirement to be met. `ApplySetVariable` applies the variable setters and invokes
 * `oneTimeOnDelivered`. `pendingObjectCoroutine` is public state left for callers to manage.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

[Serializable]
public class MissionCommonDynamicObjectData
{
	[SerializeField]
	private AssetReference[] dynamicObjectPrefabs;

	[SerializeField]
	private string requiredGUIDStr;

	[SerializeField]
	private MissionCommonVarSetter[] variableSetters;

	[Tooltip("Requirements for the item to be delivered")]
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements;

	[SerializeField]
	[Tooltip("This gets called only when you've first deliver the item")]
	private UnityEvent oneTimeOnDelivered;

	/// <summary>
	/// One static list is reused for every `Contains` call across all instances. It is cleared
	/// before each use.
	/// </summary>
	private static List<GUIDComponent> Cache = new List<GUIDComponent>();

	public Coroutine pendingObjectCoroutine;

	public void ApplySetVariable()
	{
		if (variableSetters != null)
		{
			for (int i = 0; i < variableSetters.Length; i++)
			{
				variableSetters[i].Apply(true);
			}
		}
		if (oneTimeOnDelivered != null)
		{
			oneTimeOnDelivered.Invoke();
		}
	}

	public bool Contains(HawkNetworkBehaviour networkBehaviour)
	{
		// The GUID check runs first and fails fast. Without a required GUID, only the asset match
		// below decides.
		if (!string.IsNullOrEmpty(requiredGUIDStr))
		{
			Cache.Clear();
			networkBehaviour.GetComponentsInChildren(Cache);
			bool bFound = false;
			foreach (GUIDComponent item in Cache)
			{
				if (item && item.GetGUIDString() == requiredGUIDStr)
				{
					bFound = true;
					break;
				}
			}
			if (!bFound)
			{
				return false;
			}
		}
		if (dynamicObjectPrefabs != null)
		{
			// Even when the GUID matches, the object's raw asset id must equal one prefab's
			// `AssetGUID`. Null or empty prefabs give false.
			for (int i = 0; i < dynamicObjectPrefabs.Length; i++)
			{
				if (dynamicObjectPrefabs[i].AssetGUID == networkBehaviour.GetAssetIdRaw())
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool HasRequirementsBeenMet()
	{
		// A null or empty requirements array counts as met.
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				if (!requirements[i].IsRequirementsMet())
				{
					return false;
				}
			}
		}
		return true;
	}
}
