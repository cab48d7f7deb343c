/*
 * Runs a multiplayer mining job. The server adds up the worth of each mined ore, grants the ore's
 * rewards to everyone on the job, and sends each player an RPC. The owning client queues that
 * RPC's message into a per-player miner UI loaded through Addressables. Scene pieces (iron doors,
 * rock machine, secret room) are found by GUID, either at once in OnEnable or later through
 * assignment callbacks, and are wired to this mission when found. totalEarnt drives the UI total,
 * the timer's success check and the final money-bag split by divAmount, the player count stored in
 * StartJob. Players wear a miner hat while on the job and have their save reloaded when it
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Ore payout message written as byte, short, short; Deserialize must read the fields in that same
/// order.
/// </summary>
internal struct MineJobDataSuccessOre : IHawkMessage
{
	public MineOreType mineOreType;

	public int money;

	public int total;

	public void Deserialize(HawkNetReader reader)
	{
		mineOreType = (MineOreType)reader.ReadByte();
		money = reader.ReadInt16();
		total = reader.ReadInt16();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write((byte)mineOreType);
		writer.Write((short)money);
		writer.Write((short)total);
	}
}
public class MinerJobMission : JobMission
{
	/// <summary>
	/// Set in RegisterRPCs; used by the server sends and routed to the matching ClientOn handlers.
	/// </summary>
	private byte RPC_CLIENT_ON_ORE_SUCCESSFUL;

	private byte RPC_CLIENT_ON_GHOST_ROCK_GRABBED;

	[SerializeField]
	private MusicController ghostMusic;

	[SerializeField]
	private string specialScene;

	[SerializeField]
	private string ironDoorsGUIDStr;

	[SerializeField]
	private string rockMachineGUIDStr;

	[SerializeField]
	private string secretTempleRoomGUIDStr;

	[SerializeField]
	private ClothingHat minerHatPrefab;

	[SerializeField]
	private RewardClothesData minerClothesReward;

	[SerializeField]
	private LocalizedString objectiveString;

	[SerializeField]
	private AssetReference minerJobUIPrefab;

	/// <summary>
	/// One entry per player whose UI was requested; a null value marks a UI whose async load is
	/// still pending, and removing the entry makes the load callback release its instance.
	/// </summary>
	private Dictionary<PlayerController, UIJobComponentJobMiner> uiInstances = new Dictionary<PlayerController, UIJobComponentJobMiner>();

	private Guid ironDoorsGUID;

	private Guid rockMachineGUID;

	private Guid secretTempleRoomGUID;

	private IronDoor ironDoor;

	private RockMachine rockMachine;

	private MineSecretRoom mineSecretRoom;

	private JobMissionTimer missionTimer;

	/// <summary>
	/// Running sum of worthMoney over every ore reported through OnServerSuccessfulOre.
	/// </summary>
	private int totalEarnt;

	/// <summary>
	/// Player count at StartJob, used as the divisor for the end-of-job money-bag share; zero skips
	/// the payout.
	/// </summary>
	private int divAmount;

	protected override void Awake()
	{
		base.Awake();
		// Guid.Parse throws on a malformed string, so all three inspector fields must hold valid
		// GUIDs before Awake runs.
		ironDoorsGUID = Guid.Parse(ironDoorsGUIDStr);
		rockMachineGUID = Guid.Parse(rockMachineGUIDStr);
		secretTempleRoomGUID = Guid.Parse(secretTempleRoomGUIDStr);
		missionTimer = GetComponent<JobMissionTimer>();
		if (missionTimer)
		{
			missionTimer.onTimerFinishedShouldJobSuccess += OnTimerFinishedShouldJobSuccess;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		if (UnitySingleton<GUIDComponentManager>.Instance)
		{
			// Handle components that registered before this mission was enabled; the callbacks
			// added below catch ones that register later.
			GUIDComponent firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(ironDoorsGUID);
			if (firstGUIDComponent)
			{
				OnIronDoorsAssigned(firstGUIDComponent);
			}
			firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(rockMachineGUID);
			if (firstGUIDComponent)
			{
				OnRockMachineAssigned(firstGUIDComponent);
			}
			firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(secretTempleRoomGUID);
			if (firstGUIDComponent)
			{
				OnSecretTempleRoomAssigned(firstGUIDComponent);
			}
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(ironDoorsGUID, OnIronDoorsAssigned);
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(rockMachineGUID, OnRockMachineAssigned);
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(secretTempleRoomGUID, OnSecretTempleRoomAssigned);
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if (UnitySingleton<GUIDComponentManager>.InstanceExists)
		{
			// Remove the same handlers added in OnEnable so a disabled mission stops receiving
			// assignments.
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(ironDoorsGUID, OnIronDoorsAssigned);
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(rockMachineGUID, OnRockMachineAssigned);
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(secretTempleRoomGUID, OnSecretTempleRoomAssigned);
		}
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			WorldManager instance = UnitySingleton<WorldManager>.Instance;
			if (instance)
			{
				// Only the server loads the special scene; OnDestroy unloads it under the same
				// server check.
				instance.LoadSpecialScene(specialScene);
			}
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ON_ORE_SUCCESSFUL = networkObject.RegisterRPC(ClientOnOreSuccessful);
		RPC_CLIENT_ON_GHOST_ROCK_GRABBED = networkObject.RegisterRPC(ClientOnGhostRockGrabbed);
	}

	public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
	{
		base.StartJob(jobDispensor, controllers);
		// Remember how many players started so the end-of-job total can be split among them.
		divAmount = controllers.Count;
	}

	public void OnServerSuccessfulOre(MineOreData mineOreData)
	{
		// Each non-null reward entry is granted to every player currently on the job.
		if (mineOreData.rewardDatas != null)
		{
			foreach (RewardData rewardData in mineOreData.rewardDatas)
			{
				if (rewardData != null)
				{
					rewardData.Reward(GetControllersOnJob());
				}
			}
		}
		MineJobDataSuccessOre successMessage = new MineJobDataSuccessOre
		{
			mineOreType = mineOreData.mineOreType,
			money = mineOreData.worthMoney
		};
		// Example: ores worth 30 then 20 send totals 30 and 50, each message carrying that ore's
		// own money.
		totalEarnt += mineOreData.worthMoney;
		successMessage.total = totalEarnt;
		// Serialized once and reused for every recipient; each send also carries the player's
		// network ID, which ClientOnOreSuccessful reads first.
		ArraySegment<byte> data = successMessage.SerializeNonAlloc();
		IterateControllersOnJob(delegate(PlayerController x)
		{
			networkObject.SendRPC(RPC_CLIENT_ON_ORE_SUCCESSFUL, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), data);
		});
	}

	protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
	{
		base.OnClientJobStarted(controller, jobStartedTimeStep);
		// The ContainsKey check stops a second instantiate for a player whose UI is already loaded
		// or still loading.
		if ((object)minerJobUIPrefab != null && minerJobUIPrefab.RuntimeKeyIsValid() && !uiInstances.ContainsKey(controller))
		{
			// Reserve the slot before the async load so repeat calls see it as pending.
			uiInstances[controller] = null;
			PlayerControllerUI playerControllerUI = controller.GetPlayerControllerUI();
			if (playerControllerUI)
			{
				Transform leftTransform = playerControllerUI.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobComponentCanvas()
					.GetLeftTransform();
				minerJobUIPrefab.InstantiateAsync(leftTransform).Completed += delegate(AsyncOperationHandle<GameObject> x)
				{
					if (x.Status == AsyncOperationStatus.Succeeded)
					{
						// If the job finished for this player during the load, the entry is gone
						// and the new instance is released instead of kept.
						if (uiInstances.ContainsKey(controller))
						{
							if (x.Result)
							{
								UIJobComponentJobMiner minerUI = x.Result.GetComponent<UIJobComponentJobMiner>();
								if (minerUI)
								{
									// OnMinerJobUIAnimationFin is passed as the UI's completion
									// callback; it sets the objective from the message's running
									// total.
									minerUI.ShowJobMiner(controller, OnMinerJobUIAnimationFin);
									uiInstances[controller] = minerUI;
								}
								else
								{
									// Released because the loaded prefab has no miner UI
									// component.
									Addressables.ReleaseInstance(x.Result.gameObject);
								}
							}
						}
						else if (x.Result)
						{
							Addressables.ReleaseInstance(x.Result.gameObject);
						}
					}
				};
			}
		}
		SetObjectiveMoney(controller, 0);
	}

	private void OnMinerJobUIAnimationFin(MineJobDataSuccessOre successOre, PlayerController playerController)
	{
		SetObjectiveMoney(playerController, successOre.total);
	}

	private void SetObjectiveMoney(PlayerController playerController, int money)
	{
		if (objective)
		{
			// The money value is passed as the localized string's format argument.
			string objectiveText = objectiveString.GetLocalizedString(money);
			objective.SetJobObjective(objectiveText, playerController, true);
		}
	}

	protected override void OnClientJobFinished(PlayerController playerController)
	{
		base.OnClientJobFinished(playerController);
		if (uiInstances.TryGetValue(playerController, out var value))
		{
			if (value)
			{
				AddressablesHelper.DestroyRelease(value.gameObject);
			}
			// Removing the entry also makes a still-pending load release its instance.
			uiInstances.Remove(playerController);
		}
	}

	public override void ServerJobStarted(PlayerController playerController)
	{
		base.ServerJobStarted(playerController);
		// Apply the hat to the current character now and again on every respawn while on the job.
		OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
		playerController.onPlayerSpawned += OnPlayerSpawned;
	}

	public override void ServerJobCompleted()
	{
		// Exit and hide an active mine area before the base completion runs; ServerJobFailed does
		// the same.
		MineArea mineArea = UnityEngine.Object.FindObjectOfType<MineArea>();
		if (mineArea && mineArea.gameObject.activeInHierarchy)
		{
			mineArea.Exit();
			mineArea.gameObject.SetActive(false);
		}
		base.ServerJobCompleted();
	}

	public override void ServerJobFailed(string failedMessage)
	{
		MineArea mineArea = UnityEngine.Object.FindObjectOfType<MineArea>();
		if (mineArea && mineArea.gameObject.activeInHierarchy)
		{
			mineArea.Exit();
			mineArea.gameObject.SetActive(false);
		}
		base.ServerJobFailed(failedMessage);
	}

	protected override void ServerJobFinished(PlayerController playerController)
	{
		SetupDefaultClothes(playerController, playerController.GetPlayerCharacter());
		// Stop reapplying the hat on respawn once this player's job is over.
		playerController.onPlayerSpawned -= OnPlayerSpawned;
		base.ServerJobFinished(playerController);
		// divAmount above zero guards the division in the payout coroutine, which runs on
		// NetworkCoroutine rather than on this object.
		if (divAmount > 0 && NetworkCoroutine.InstanceExists)
		{
			NetworkCoroutine.Instance.StartCoroutine(ServerJobFinished_Enumerator(playerController));
		}
	}

	protected override void OnServerJobFinished()
	{
		base.OnServerJobFinished();
		if (ironDoor)
		{
			// Close the iron doors that OnIronDoorsAssigned opened.
			ironDoor.SetOpen(bOpen: false);
		}
	}

	private IEnumerator ServerJobFinished_Enumerator(PlayerController playerController)
	{
		// Stops before paying if this mission has already been destroyed.
		if (!this)
		{
			yield break;
		}
		// Wait one frame before computing the payout.
		yield return null;
		// Integer share: 250 earned over 3 players gives 83 bags each; 2 earned over 3 players
		// gives 0, so neither clothes nor bags are granted.
		int moneyBags = totalEarnt / divAmount;
		if (moneyBags > 0)
		{
			if (minerClothesReward != null)
			{
				minerClothesReward.Reward(new[] { playerController });
			}
			Transform playerTransform = playerController.GetPlayerTransform();
			if (playerTransform)
			{
				// Bags spawn 0.8 units above the player's position.
				UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyBags, playerTransform.position + Vector3.up * 0.8f, Quaternion.identity);
			}
		}
	}

	private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
	{
		if (!playerCharacter)
		{
			return;
		}
		SetupMiningClothes(playerController, playerCharacter);
	}

	private void SetupMiningClothes(PlayerController playerController, PlayerCharacter playerCharacter)
	{
		if (playerCharacter)
		{
			CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
			if (characterCustomize)
			{
				characterCustomize.SetClothingPiece(minerHatPrefab.GetClothingSelectionType(), minerHatPrefab, null);
			}
		}
	}

	private void SetupDefaultClothes(PlayerController playerController, PlayerCharacter playerCharacter)
	{
		if (playerCharacter && playerController)
		{
			playerController.ServerRequestLoadSave();
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Release every loaded miner UI; pending null entries are skipped.
		foreach (KeyValuePair<PlayerController, UIJobComponentJobMiner> uiInstance in uiInstances)
		{
			if (uiInstance.Value)
			{
				AddressablesHelper.DestroyRelease(uiInstance.Value.gameObject);
			}
		}
		uiInstances.Clear();
		if (networkObject != null && networkObject.IsServer())
		{
			WorldManager instance = UnitySingleton<WorldManager>.Instance;
			if (instance)
			{
				instance.UnloadSpecialScene(specialScene);
			}
		}
		if (ironDoor)
		{
			ironDoor.SetOpen(bOpen: false);
		}
	}

	private void OnSecretTempleRoomAssigned(GUIDComponent guid)
	{
		// Reached from OnEnable or later from the GUID manager; the found room is handed this
		// mission to spawn the ghost gravestone.
		mineSecretRoom = guid.GetComponent<MineSecretRoom>();
		if (mineSecretRoom)
		{
			mineSecretRoom.OnReadySpawnGhostGraveStone(this);
		}
	}

	private void OnIronDoorsAssigned(GUIDComponent guid)
	{
		// The doors are opened on assignment and closed again on job finish or destroy.
		ironDoor = guid.GetComponent<IronDoor>();
		if (ironDoor)
		{
			ironDoor.SetOpen(bOpen: true);
		}
	}

	private void OnRockMachineAssigned(GUIDComponent guid)
	{
		rockMachine = guid.GetComponent<RockMachine>();
		if (rockMachine)
		{
			rockMachine.AssignJob(this);
		}
	}

	public void OnServerGhostRockGrabbed()
	{
		// Server-only: each player's owning client is told to start the ghost music.
		if (networkObject != null && networkObject.IsServer())
		{
			IterateControllersOnJob(delegate(PlayerController x)
			{
				networkObject.SendRPC(RPC_CLIENT_ON_GHOST_ROCK_GRABBED, x.networkObject.GetOwner());
			});
		}
	}

	public override void ServerJobStarted()
	{
		base.ServerJobStarted();
	}

	protected override void ServerJobFinished()
	{
		base.ServerJobFinished();
	}

	private void ClientOnGhostRockGrabbed(HawkNetReader reader, HawkRPCInfo info)
	{
		StartCoroutine(PlayGhostMusic());
	}

	private void ClientOnOreSuccessful(HawkNetReader reader, HawkRPCInfo info)
	{
		// Reads the network ID first, matching the argument order in OnServerSuccessfulOre, then
		// the message bytes.
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		// Only the local player's own UI receives the ore.
		if (playerControllerByNetworkID && playerControllerByNetworkID.IsLocal())
		{
			MineJobDataSuccessOre successOre = reader.ReadBytesAndSize().Deserialize<MineJobDataSuccessOre>();
			if (uiInstances.TryGetValue(playerControllerByNetworkID, out var value) && value)
			{
				value.EnqueueDisplay(successOre);
			}
		}
	}

	private bool OnTimerFinishedShouldJobSuccess(PlayerController controller)
	{
		// The timer counts the job a success when any ore money was earned.
		return totalEarnt > 0;
	}

	public override IHawkMessage GetJobInformationMessage()
	{
		// Null: this job sends no extra job information.
		return null;
	}

	private IEnumerator PlayGhostMusic()
	{
		// Cancel and stop the current job music before switching tracks.
		UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Cancelled, bForce: false);
		UnitySingleton<MusicManager>.Instance.StopMusic(this, false);
		// Flush FMOD Studio so the stop is processed before the short wait.
		RuntimeManager.StudioSystem.update();
		yield return new WaitForSeconds(0.1f);
		// Force the job state back to active so the ghost track can play.
		UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Active, bForce: true);
		UnitySingleton<MusicManager>.Instance.PlayMusic(this, ghostMusic, true);
	}
}
