/*
 * Holds the player's fish catalogue progress in a MissionFishingData and measures it against the
 * fish listed by every area of FishingSystem. IncrementCaughtCount is the write path: it bumps the
 * count, raises onCaughtFish and saves. Each OnMissionCheck tests whether every fish has been
 * caught and, if so, grants allFishesRewards and the achievement to each local player. The dev
 * menu adds entries that mark all fish, all fish in one area, or a single fish as caught for local
 * players.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldMissionFishing : WorldMission
{
	/// <summary>
	/// Raised on each increment with the asset id and the catching player; the player is null for
	/// catches made from the dev menu.
	/// </summary>
	public System.Action<string, PlayerController> onCaughtFish; //assetid

	[SerializeField]
	private RewardData[] allFishesRewards;
	[SerializeField]
	private WobblyAchievement collectAllFishesAchievement;

	private MissionFishingData fishingData = new MissionFishingData();

	protected override void Start()
	{
		base.Start();

		// Makes sure the FishingSystem singleton exists, because HasCollectedAllFishes only reads
		// the raw instance and returns false without it.
		UnitySingleton<FishingSystem>.TouchInstance();
	}
	protected override void SetupDevMenu()
	{
		base.SetupDevMenu();

		// Runs once per fish for each local player with an unlocker. With two local players, each
		// fish gains 2 catches, and every increment saves.
		AddDevComplete("Get All Fishes", delegate
		{
			HashSet<FishCatchableScriptableObject> allFish = GetAllFishes();

			List<PlayerController> players = GameInstance.Instance.GetLocalPlayerControllers();

			foreach(FishCatchableScriptableObject fish in allFish)
			{
				foreach(PlayerController player in players)
				{
					PlayerControllerUnlocker unlocker = player.GetPlayerControllerUnlocker();

					if(unlocker)
					{
						unlocker.PromptFishCaught(fish);
						IncrementCaughtCount(fish.GetAssetid(), null);
					}
				}
			}
		});


		if(FishingSystem.Instance)
		{
			//Collect All In Fish Area
			FishAreaScriptableObject[] allFishArea = FishingSystem.Instance.GetAllFishingArea();
			if(allFishArea != null)
			{
				foreach(FishAreaScriptableObject t in allFishArea)
				{
					FishAreaScriptableObject area = t;
					string name = "Get All Fish in Area [" + area.GetTitleText() + "]";
					// Entries are keyed by display name, so an area or fish whose title matches an
					// existing entry gets no entry of its own.
					if(!ContainsDevComplete(name))
					{
						AddDevComplete(name, delegate
						{
							// The closure captures this area, so the catchable list is read when
							// the entry is used, not when it is registered.
							FishCatchableScriptableObject[] catchables = area.GetAllCatchables();

							List<PlayerController> players = GameInstance.Instance.GetLocalPlayerControllers();

							foreach(FishCatchableScriptableObject catchable in catchables)
							{
								if(catchable.IsAFish())
								{
									foreach(PlayerController playerController in players)
									{
										PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();

										if(unlocker)
										{
											unlocker.PromptFishCaught(catchable);
											IncrementCaughtCount(catchable.GetAssetid(), null);
										}
									}
								}
							}
						});
					}
				}
			}
		}

		//Collect Fish
		HashSet<FishCatchableScriptableObject> allFishCatchables = GetAllFishes();

		foreach(FishCatchableScriptableObject t in allFishCatchables)
		{
			FishCatchableScriptableObject fishCatchable = t;
			string name = "Get " + fishCatchable.GetFishTitle();
			if(!ContainsDevComplete(name))
			{
				AddDevComplete(name, delegate
				{
					if(fishCatchable)
					{
						List<PlayerController> playerControllers = GameInstance.Instance.GetLocalPlayerControllers();

						foreach(PlayerController playerController in playerControllers)
						{
							PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();

							if(unlocker)
							{
								unlocker.PromptFishCaught(fishCatchable);
								IncrementCaughtCount(fishCatchable.GetAssetid(), null);
							}
						}
					}
				});
			}
		}
	}

	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();

		CheckCollectedAllFishes();
	}

	void CheckCollectedAllFishes()
	{
		// Only rewards that implement IRewardLocal are granted; others in allFishesRewards are
		// skipped. This runs on each check while all fish remain caught.
		if(HasCollectedAllFishes())
		{
			List<PlayerController> players = GameInstance.Instance.GetPlayerControllers();
			for(int i = 0; i < players.Count; i++)
			{
				PlayerController player = players[i];
				if(player.IsLocal())
				{
					//Complete All Fishes Rewards
					foreach(RewardData reward in allFishesRewards)
					{
						if(reward is IRewardLocal rewardLocal)
						{
							rewardLocal.RewardLocal(player);
						}
					}

					//Unlock Achievement
					AchievementManager.Instance.UnlockAchievement(collectAllFishesAchievement, player);
				}

			}
		}
	}

	public FishingCaughtData GetCaughtData(string assetid)
	{
		return fishingData.GetCaughtData(assetid);
	}
	public bool HasCaughtFish(string assetid)
	{
		return fishingData.HasCaughtFish(assetid);
	}
	public void IncrementCaughtCount(string assetid, PlayerController playerController)
	{
		fishingData.IncrementCaughtCount(assetid);
		onCaughtFish?.Invoke(assetid, playerController);
		SaveMission();
	}

	public HashSet<FishCatchableScriptableObject> GetAllFishes()
	{
		// A set, so a fish listed in several areas is returned once; null entries and catchables
		// that aren't fish are left out.
		HashSet<FishCatchableScriptableObject> fishAssets = new HashSet<FishCatchableScriptableObject>();
		FishingSystem fishSys = FishingSystem.Instance;
		if(fishSys)
		{
			FishAreaScriptableObject[] fishAreas = fishSys.GetAllFishingArea();
			if(fishAreas != null)
			{
				foreach(FishAreaScriptableObject area in fishAreas)
				{
					FishCatchableScriptableObject[] catchables = area.GetAllCatchables();
					for(int j = 0; j < catchables.Length; j++)
					{
						if(catchables[j] && catchables[j].IsAFish())
						{
							fishAssets.Add(catchables[j]);
						}
					}
				}
			}
		}
		return fishAssets;
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return fishingData;
	}

	/// <summary>
	/// Example: three distinct catchables with caught counts 2, 0 and 5 give count 2, outof 3 and
	/// totalFishCaught 7. A catchable never caught has no data and adds nothing. Unlike
	/// GetAllFishes, this uses GetSortedCatchables(true) and doesn't filter with IsAFish.
	/// </summary>
	public void GetFishStats(out int count, out int outof, out int totalFishCaught)
	{
		count = 0;
		outof = 0;
		totalFishCaught = 0;

		// All three outputs stay zero when there is no FishingSystem.
		FishingSystem fishSys = FishingSystem.Instance;
		if(fishSys)
		{
			FishAreaScriptableObject[] fishAreas = fishSys.GetAllFishingArea();

			//Get all fish catchables
			HashSet<FishCatchableScriptableObject> fishCatchables = new HashSet<FishCatchableScriptableObject>();
			foreach(FishAreaScriptableObject area in fishAreas)
			{
				FishCatchableScriptableObject[] catchables = area.GetSortedCatchables(true);
				for(int j = 0; j < catchables.Length; j++)
				{
					if(catchables[j])
					{
						fishCatchables.Add(catchables[j]);
					}
				}
			}

			outof = fishCatchables.Count;
			foreach(FishCatchableScriptableObject fish in fishCatchables)
			{
				FishingCaughtData caughtData = GetCaughtData(fish.GetAssetid());
				if(caughtData != null)
				{
					if(caughtData.caughtCount > 0)
						count++;
					totalFishCaught += caughtData.caughtCount;
				}
			}
		}
	}

	public bool HasCollectedAllFishes()
	{
		//Get all fish assets
		FishingSystem fishSys = UnitySingleton<FishingSystem>.GetRawInstance();
		if(!fishSys)
		{
			return false;
		}

		FishAreaScriptableObject[] fishAreas = fishSys.GetAllFishingArea();
		// With no areas, nothing counts as collected, so an empty catalogue never completes.
		if(fishAreas == null || fishAreas.Length == 0)
		{
			return false;
		}

		foreach(FishAreaScriptableObject area in fishAreas)
		{
			if(area)
			{
				FishCatchableScriptableObject[] catchables = area.GetAllCatchables();
				foreach(FishCatchableScriptableObject catchable in catchables)
				{
					if(catchable && catchable.IsAFish())
					{
						string assetid = catchable.GetAssetid();
						// Stops at the first fish with no catch; catchables that are null or not
						// fish are ignored.
						if(!HasCaughtFish(assetid))
						{
							return false;
						}
					}
				}
			}
		}

		return true;
	}

	public override bool IsToDoSupport()
	{
		// Never shown on the to-do list.
		return false;
	}
}
