/*
 * Runs a destruction job: players tear down a construction house with tools the server spawns, for
 * a fixed money reward. When the base class assigns the house, the server switches it to
 * destruction mode. StartJob hooks every destructable on the house and spawns tools one at a time.
 * After each destructed piece the house is asked whether destruction is complete, and if so the
 * job completes. The job information message carries no data. On the server, destroying the
 * mission unhooks the destructables and removes the spawned tools.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;

/// <summary>
/// Empty message: Serialize writes nothing and Deserialize reads nothing.
/// </summary>
public class ConstructionDestructionJobInformation : IHawkMessage
{
	public void Deserialize(HawkNetReader reader)
	{
	}

	public void Serialize(HawkNetWriter writer)
	{
	}
}
public class ConstructionDestructionJobMission : ConstructionBaseJobMission
{
	[SerializeField]
	private AssetReference[] destructToolPrefabs;

	[SerializeField]
	private Transform[] desturctToolSpawns;

	[SerializeField]
	private int money = 30;

	private ConstructionDestructionJobInformation jobInformation = new ConstructionDestructionJobInformation();

	private List<HawkNetworkBehaviour> spawnedTools = new List<HawkNetworkBehaviour>();

	public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
	{
		base.StartJob(jobDispensor, controllers);
		if (this.house)
		{
			this.SetupHouse();
			StartCoroutine(this.SpawnTools());
		}
		else
		{
			this.ServerJobFailed("No House");
		}
	}

	protected override void OnHouseAssigned(ConstructionHouse house)
	{
		base.OnHouseAssigned(house);
		if (base.networkObject.IsServer())
		{
			house.ServerSetCurrentMode(ConstructionHouseMode.Destruction);
		}
	}

	private IEnumerator SpawnTools()
	{
		// Two more tools than players: 3 players gives 5 tools, spread over spawn points and
		// prefabs in rotation.
		int spawnToolsCount = this.controllersOnJob.Count + 2;
		if (this.desturctToolSpawns != null && this.desturctToolSpawns.Length != 0 && this.destructToolPrefabs != null && this.destructToolPrefabs.Length != 0)
		{
			for (int i = 0; i < spawnToolsCount; i++)
			{
				Transform transform = this.desturctToolSpawns[i % this.desturctToolSpawns.Length];
				AssetReference prefab = this.destructToolPrefabs[i % this.destructToolPrefabs.Length];
				if (transform)
				{
					bool bSpawned = false;
					NetworkPrefab.SpawnNetworkPrefab(prefab, delegate(HawkNetworkBehaviour x)
					{
						// Set before any check, so the wait ends even when the spawned object is
						// null or the mission is gone.
						bSpawned = true;
						if (x)
						{
							if (this && gameObject)
							{
								this.spawnedTools.Add(x);
							}
							else
							{
								VanishComponent.VanishAndDestroy(x.gameObject);
							}
						}
					}, transform.position, transform.rotation, null, true, false, false, true);
					yield return new WaitUntil(() => bSpawned);
				}
			}
		}
	}

	private void DestroyAllTools()
	{
		for (int i = 0; i < this.spawnedTools.Count; i++)
		{
			if (this.spawnedTools[i])
			{
				VanishComponent.VanishAndDestroy(this.spawnedTools[i].gameObject);
			}
		}
		// Clearing after vanishing leaves no stale references if this runs again.
		this.spawnedTools.Clear();
	}

	private void SetupHouse()
	{
		if (this.house)
		{
			foreach (ConstructionDestructable constructionDestructable in this.house.GetConstructionDestructables())
			{
				constructionDestructable.onDestructed += OnDestructableDestructed;
				// The registered override returns false.
				constructionDestructable.isNotDestructableOverride.AddCallback(this.IsNotDestructableOverride);
			}
		}
	}

	private void UnsetupHouse()
	{
		if (this.house)
		{
			foreach (ConstructionDestructable constructionDestructable in this.house.GetConstructionDestructables())
			{
				constructionDestructable.onDestructed -= OnDestructableDestructed;
				constructionDestructable.isNotDestructableOverride.RemoveCallback(this.IsNotDestructableOverride);
			}
		}
	}

	private void OnDestructableDestructed(ConstructionDestructable destructable)
	{
		if (this.house && this.house.IsDestructionComplete())
		{
			// Completes on the first destruct after which the house reports destruction complete.
			this.ServerJobCompleted();
		}
	}

	public override void ServerJobCompleted(PlayerController playerController)
	{
		base.ServerJobCompleted(playerController);
		// Pays the fixed amount, 30 by default, with no condition.
		UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, this.money);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			this.UnsetupHouse();
			this.DestroyAllTools();
		}
	}

	public override IHawkMessage GetJobInformationMessage()
	{
		return this.jobInformation;
	}

	private bool IsNotDestructableOverride()
	{
		return false;
	}
}
