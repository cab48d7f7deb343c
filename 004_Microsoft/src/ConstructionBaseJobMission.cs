/*
 * Links a job mission to a construction house, found by GUID, and shows that house on the minimap
 * to players while they are on the job. At network start the serialized GUID string is parsed. A
 * GUIDComponent that already exists is handled at once, and a callback catches later assignments;
 * OnDestroy removes that callback. Each match goes through OnConstructionHouseAssigned, which
 * stores the ConstructionHouse in the protected house field and passes it to the OnHouseAssigned
 * hook that subclasses override. The job start and finish handlers show and hide a shared
 * MinimapIcon per player.
 */
using HawkNetworking;
using System;
using UnityEngine;

public abstract class ConstructionBaseJobMission : JobMission
{
	[SerializeField]
	private string constructionHouseGUIDStr;

	[SerializeField]
	private Sprite houseMinimapSprite;

	[SerializeField]
	private MinimapIconMapInfoData houseMinimapInfo;

	private Guid constructionHouseGUID;

	protected ConstructionHouse house;

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// If the string does not parse, nothing is looked up or registered, so house stays null.
		if (Guid.TryParse(this.constructionHouseGUIDStr, out this.constructionHouseGUID))
		{
			GUIDComponent firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(this.constructionHouseGUID);
			if (firstGUIDComponent)
			{
				this.OnConstructionHouseAssigned(firstGUIDComponent);
			}
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(this.constructionHouseGUID, this.OnConstructionHouseAssigned);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (UnitySingleton<GUIDComponentManager>.InstanceExists)
		{
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(this.constructionHouseGUID, this.OnConstructionHouseAssigned);
		}
	}

	private void OnConstructionHouseAssigned(GUIDComponent component)
	{
		this.house = component.GetComponent<ConstructionHouse>();
		if (this.house)
		{
			this.OnHouseAssigned(this.house);
		}
	}

	protected virtual void OnHouseAssigned(ConstructionHouse house)
	{
	}

	protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
	{
		base.OnClientJobStarted(playerController, jobStartedTimeStep);
		if (this.house)
		{
			MinimapIcon minimapIcon = this.house.gameObject.GetComponent<MinimapIcon>();
			// The icon is created only once and hidden for everyone, so each player who starts the
			// job is shown it individually.
			if (!minimapIcon && this.houseMinimapSprite)
			{
				minimapIcon = this.house.gameObject.AddComponent<MinimapIcon>();
				minimapIcon.HideAll();
				minimapIcon.SetIcon(this.houseMinimapSprite, MinimapCategory.ActiveJob);
				minimapIcon.SetInfoData(this.houseMinimapInfo);
			}
			if (minimapIcon)
			{
				minimapIcon.Show(playerController);
			}
		}
	}

	protected override void OnClientJobFinished(PlayerController playerController)
	{
		base.OnClientJobFinished(playerController);
		if (this.house)
		{
			MinimapIcon component = this.house.gameObject.GetComponent<MinimapIcon>();
			if (component)
			{
				component.Hide(playerController);
				// The shared icon is removed only after the last player it was shown to has
				// finished.
				if (!component.IsVisibleToSomeone())
				{
					UnityEngine.Object.Destroy(component);
				}
			}
		}
	}
}
