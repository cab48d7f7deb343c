/*
 * Runs a building job: players complete a house's construction pieces using resource bags and
 * hammers that the server spawns, then a roof-complete cutscene plays and money is paid per
 * finished piece. When the base class assigns the house, the server puts it into construction
 * mode, and every peer subscribes to the house's roof-complete events. StartJob hooks every
 * construction piece and starts two coroutines that spawn bags and hammers one at a time. The bag
 * list travels to clients in ConstructionBuildingJobInformation, where each client marks the bags
 * with arrows and minimap icons. Finishing or destroying the job on the server removes the spawned
 * objects and the hooks.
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
/// Carries the spawned resource bags as a one-byte count followed by one network ID per bag.
/// </summary>
public class ConstructionBuildingJobInformation : IHawkMessage
{
	public List<HawkNetworkBehaviour> resourceBags = new List<HawkNetworkBehaviour>();

	public void Deserialize(HawkNetReader reader)
	{
		byte count = reader.ReadByte();
		// Clearing first makes each received message replace the list instead of appending to it.
		this.resourceBags.Clear();
		for (int i = 0; i < count; i++)
		{
			HawkNetworkBehaviour resourceBag = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
			// IDs not found on this client are skipped, so the list can be shorter than the count
			// that was sent.
			if (resourceBag)
			{
				this.resourceBags.Add(resourceBag);
			}
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		byte count = (byte)this.resourceBags.Count;
		// Serialize and Deserialize must agree: the count is a single byte, then the IDs follow in
		// list order.
		writer.Write(count);
		for (int i = 0; i < count; i++)
		{
			HawkNetworkBehaviour resourceBag = this.resourceBags[i];
			writer.Write(resourceBag.networkObject.GetNetworkID());
		}
	}
}
public class ConstructionBuildingJobMission : ConstructionBaseJobMission
{
	[SerializeField]
	private AssetReference[] hammerPrefabs;

	[SerializeField]
	private Transform[] hammerSpawns;

	[SerializeField]
	private AssetReference[] resourceBagPrefabs;

	[SerializeField]
	private Transform[] resourceBagSpawns;

	[SerializeField]
	private string resourceBagPlacementGuidStr;

	[SerializeField]
	private Sprite resourceBagMinimapSprite;

	[SerializeField]
	private MissionDialogScriptableObject finishedDialog;

	[SerializeField]
	private CameraFocusTransition finishedDialogCamera;

	[SerializeField]
	private int moneyPerBuildingPiece = 2;

	private Guid resourceBagPlacementGuid;

	private ConstructionRoofComplete roofComplete;

	/// <summary>
	/// Set by OnRoofCompleteEnd and polled by RoofCompleteCutscene; reset to false at each
	/// roof-complete start.
	/// </summary>
	private bool bRoofCompleteCutsceneComplete;

	/// <summary>
	/// Non-null while RoofCompleteCutscene runs, so a repeated roof-complete start does not launch
	/// a second cutscene.
	/// </summary>
	private Coroutine roofCompleteCutscene;

	private JobMissionTimer timer;

	private ConstructionBuildingJobInformation jobInformation = new ConstructionBuildingJobInformation();

	/// <summary>
	/// Grows by moneyPerBuildingPiece per completed piece, e.g. 5 pieces at the default 2 gives 10,
	/// and is paid out in ServerJobCompleted only when above zero.
	/// </summary>
	private int money;

	private List<HawkNetworkBehaviour> hammers = new List<HawkNetworkBehaviour>();

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.timer = GetComponent<JobMissionTimer>();
		// Same lookup pattern as the house GUID in the base class: handle an existing component
		// now and register for later assignment.
		if (Guid.TryParse(this.resourceBagPlacementGuidStr, out this.resourceBagPlacementGuid))
		{
			GUIDComponent firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(this.resourceBagPlacementGuid);
			if (firstGUIDComponent)
			{
				this.OnResourceBagPlacementAssigned(firstGUIDComponent);
			}
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(this.resourceBagPlacementGuid, this.OnResourceBagPlacementAssigned);
		}
	}

	private void OnResourceBagPlacementAssigned(GUIDComponent component)
	{
		ConstructionResourceBagPlacement constructionResourceBagPlacement = component.GetComponent<ConstructionResourceBagPlacement>();
		if (constructionResourceBagPlacement)
		{
			// Runs whenever the placement's GUID component is found, at start or later.
			constructionResourceBagPlacement.ServerSetBagsVisible(0);
		}
	}

	protected override void OnHouseAssigned(ConstructionHouse house)
	{
		base.OnHouseAssigned(house);
		// Only the server changes the house mode; the roof events below are subscribed on every
		// peer so each one runs its own cutscene.
		if (base.networkObject.IsServer())
		{
			house.ServerSetCurrentMode(ConstructionHouseMode.Construction);
		}
		this.roofComplete = house.GetComponent<ConstructionRoofComplete>();
		if (this.roofComplete)
		{
			this.roofComplete.onRoofCompleteStart += this.OnRoofCompleteStart;
			this.roofComplete.onRoofCompleteEnd += this.OnRoofCompleteEnd;
		}
	}

	protected override void DestoryJob()
	{
		base.DestroyJob_Internal(3f);
	}

	private void OnRoofCompleteStart()
	{
		this.bRoofCompleteCutsceneComplete = false;
		if (this.roofCompleteCutscene == null)
		{
			UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Success, false);
			this.roofCompleteCutscene = StartCoroutine(this.RoofCompleteCutscene());
		}
		// Stopping the job timer is server-only and needs both a network object and a timer
		// component.
		if (this.networkObject != null && this.networkObject.IsServer() && this.timer)
		{
			this.timer.ServerSetRunning(false, true);
		}
	}

	private void OnRoofCompleteEnd()
	{
		this.bRoofCompleteCutsceneComplete = true;
	}

	private IEnumerator RoofCompleteCutscene()
	{
		// Copying the list lets far-away players be removed without changing the base class's
		// collection.
		List<PlayerController> controllers = new List<PlayerController>(base.GetLocalControllersOnJob());
		if (this.roofComplete)
		{
			CameraFocusTransition cameraFocus = this.roofComplete.GetCameraFocus();
			if (cameraFocus)
			{
				// Iterates backwards so RemoveAt does not skip entries; players more than 60 units
				// from the camera focus are left out of the cutscene, while a controller without a
				// transform stays in.
				for (int i = controllers.Count - 1; i >= 0; i--)
				{
					Transform transform = controllers[i].GetPlayerTransform();
					if (transform && Vector3.Distance(transform.position, cameraFocus.transform.position) > 60f)
					{
						controllers.RemoveAt(i);
					}
				}
			}
		}
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);
		if (this.roofComplete)
		{
			CameraFocusTransition cameraFocus2 = this.roofComplete.GetCameraFocus();
			if (cameraFocus2)
			{
				yield return cameraFocus2.SetToCamera(controllers, false);
			}
		}
		// Waits for OnRoofCompleteEnd to set the flag, then one more second before the cutscene
		// ends.
		while (!this.bRoofCompleteCutsceneComplete)
		{
			yield return null;
		}
		yield return new WaitForSeconds(1f);
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
		this.roofCompleteCutscene = null;
		// Only the server completes the job, after the cutscene has ended on that peer.
		if (this.networkObject.IsServer())
		{
			this.ServerJobCompleted();
		}
		yield break;
	}

	public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
	{
		// Without a house the job fails at once; otherwise bags and hammers spawn in two
		// coroutines that run side by side.
		base.StartJob(jobDispensor, controllers);
		if (this.house)
		{
			this.ServerSetupHouse();
			StartCoroutine(this.ServerSpawnResources());
			StartCoroutine(this.ServerSpawnHammers());
			return;
		}
		this.ServerJobFailed("No house");
	}

	private void ServerSetupHouse()
	{
		if (this.house)
		{
			ConstructionPiece[] constructionPieces = this.house.GetConstructionPieces();
			foreach (ConstructionPiece constructionPiece in constructionPieces)
			{
				// Every piece reports completion for money and asks IsResourcesAllowed before
				// accepting a resource.
				constructionPiece.onComplete += OnConstructionPieceComplete;
				constructionPiece.isResourcesAllowed.AddCallback(this.IsResourcesAllowed);
			}
		}
	}

	private void ServerUnsetupHouse()
	{
		// Vanishes all tracked bags and hammers, unhooks the pieces, then drops the bag destroy
		// callbacks; null entries are skipped throughout.
		foreach (HawkNetworkBehaviour resourceBag in this.jobInformation.resourceBags)
		{
			if (resourceBag)
			{
				VanishComponent.VanishAndDestroy(resourceBag.gameObject);
			}
		}
		foreach (HawkNetworkBehaviour hammer in this.hammers)
		{
			if (hammer)
			{
				VanishComponent.VanishAndDestroy(hammer.gameObject);
			}
		}
		if (this.house)
		{
			ConstructionPiece[] constructionPieces = this.house.GetConstructionPieces();
			foreach (ConstructionPiece constructionPiece in constructionPieces)
			{
				constructionPiece.onComplete -= OnConstructionPieceComplete;
				constructionPiece.isResourcesAllowed.RemoveCallback(this.IsResourcesAllowed);
			}
		}
		foreach (HawkNetworkBehaviour resourceBag2 in this.jobInformation.resourceBags)
		{
			if (resourceBag2)
			{
				resourceBag2.onDestroy.RemoveCallback(this.OnResourceBagDestroyedWhenNotSupposeTo);
			}
		}
	}

	private IEnumerator ServerSpawnResources()
	{
		// One bag per two pieces, rounded by Mathf.RoundToInt, which rounds halves to even: 7
		// pieces gives 3.5 and 4 bags, 5 pieces gives 2.5 and 2 bags.
		int spawnCount = Mathf.RoundToInt((float)this.house.GetConstructionPieces().Length / 2f);
		if (this.resourceBagSpawns != null && this.resourceBagSpawns.Length != 0 && this.resourceBagPrefabs != null && this.resourceBagPrefabs.Length != 0)
		{
			for (int i = 0; i < spawnCount; i++)
			{
				// Spawn points and prefabs are reused in rotation by modulo, so there can be fewer
				// of them than bags; a null spawn point skips that bag.
				Transform transform = this.resourceBagSpawns[i % this.resourceBagSpawns.Length];
				if (transform)
				{
					bool bSpawned = false;
					NetworkPrefab.SpawnNetworkPrefab(this.resourceBagPrefabs[i % this.resourceBagPrefabs.Length], delegate(HawkNetworkBehaviour x)
					{
						// If the mission is gone when the spawn callback arrives, the new bag is
						// removed instead of tracked.
						if (!this || !gameObject)
						{
							VanishComponent.VanishAndDestroy(x.gameObject);
						}
						else
						{
							bSpawned = true;
							this.jobInformation.resourceBags.Add(x);
							this.OnServerResourceBagSpawned(x);
						}
					}, transform.position, transform.rotation, null, true, false, false, true);
					// One bag at a time: the next spawn waits until this callback has set
					// bSpawned.
					yield return new WaitUntil(() => bSpawned);
				}
			}
		}
		// Runs after the loop, so the information built from jobInformation includes every spawned
		// bag.
		this.ServerSendJobInformation();
	}

	private IEnumerator ServerSpawnHammers()
	{
		if (this.hammerSpawns != null && this.hammerSpawns.Length != 0 && this.hammerPrefabs != null && this.hammerPrefabs.Length != 0)
		{
			// 1.5 hammers per player, rounded halves to even: 3 players gives 4.5 and 4 hammers, 2
			// players gives 3.
			int spawnCount = Mathf.RoundToInt((float)this.controllersOnJob.Count * 1.5f);
			for (int i = 0; i < spawnCount; i++)
			{
				Transform transform = this.hammerSpawns[i % this.hammerSpawns.Length];
				if (transform)
				{
					bool bSpawned = false;
					NetworkPrefab.SpawnNetworkPrefab(this.hammerPrefabs[i % this.hammerPrefabs.Length], delegate(HawkNetworkBehaviour x)
					{
						if (!this || !gameObject)
						{
							// Unlike bags, a hammer spawned after the mission is gone is destroyed
							// through its network object.
							x.networkObject.Destroy();
						}
						else
						{
							this.hammers.Add(x);
							bSpawned = true;
						}
					}, transform.position, transform.rotation, null, true, false, false, true);
					yield return new WaitUntil(() => bSpawned);
				}
			}
		}
	}

	private void OnServerResourceBagSpawned(HawkNetworkBehaviour networkBehaviour)
	{
		ConstructionResourceBag resourceBag = networkBehaviour.GetComponent<ConstructionResourceBag>();
		if (resourceBag)
		{
			// From here until the bag is emptied, destroying it fails the job;
			// OnServerSuccessfullyEmpiedResourceBag removes this callback.
			networkBehaviour.onDestroy.AddCallback(OnResourceBagDestroyedWhenNotSupposeTo);
			resourceBag.onSuccessfullyEmpied += OnServerSuccessfullyEmpiedResourceBag;
		}
	}

	private void OnServerSuccessfullyEmpiedResourceBag(ConstructionResourceBag resourceBag)
	{
		HawkNetworkBehaviour networkBehaviour = resourceBag.gameObject.GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			networkBehaviour.onDestroy.RemoveCallback(OnResourceBagDestroyedWhenNotSupposeTo);
		}
	}

	private void OnResourceBagDestroyedWhenNotSupposeTo(HawkNetworkBehaviour networkBehaviour)
	{
		this.ServerJobFailed("Resource bag was destroyed");
	}

	protected override void OnClientJobInformation(PlayerController playerController)
	{
		base.OnClientJobInformation(playerController);
		foreach (HawkNetworkBehaviour resourceBag in this.jobInformation.resourceBags)
		{
			// Arrows and icons live on the bag and are shared, so each is created hidden for all
			// and then shown to this player only.
			PointingArrow pointingArrow = resourceBag.GetComponentInChildren<PointingArrow>();
			if (!pointingArrow)
			{
				pointingArrow = PointingArrow.AttachCreateInstance(resourceBag.transform, 1f, true);
				pointingArrow.HideAll();
			}
			pointingArrow.Show(playerController);
			MinimapIcon minimapIcon = resourceBag.GetComponent<MinimapIcon>();
			if (!minimapIcon)
			{
				minimapIcon = resourceBag.gameObject.AddComponent<MinimapIcon>();
				minimapIcon.SetIcon(this.resourceBagMinimapSprite, MinimapCategory.ActiveJob);
				minimapIcon.HideAll();
			}
			if (minimapIcon)
			{
				minimapIcon.Show(playerController);
			}
		}
	}

	protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
	{
		base.OnClientJobStarted(playerController, jobStartedTimeStep);
	}

	protected override void OnClientJobFinished(PlayerController playerController)
	{
		base.OnClientJobFinished(playerController);
		foreach (HawkNetworkBehaviour resourceBag in this.jobInformation.resourceBags)
		{
			if (resourceBag)
			{
				PointingArrow pointingArrow = resourceBag.GetComponentInChildren<PointingArrow>();
				if (pointingArrow)
				{
					pointingArrow.Hide(playerController);
				}
				MinimapIcon minimapIcon = resourceBag.GetComponent<MinimapIcon>();
				if (minimapIcon)
				{
					minimapIcon.Hide(playerController);
				}
			}
		}
	}

	protected override void OnClientJobCompleted(PlayerController playerController)
	{
		base.OnClientJobCompleted(playerController);
		// Started on NetworkCoroutine.Instance rather than this component, so the coroutine's
		// lifetime is not tied to this mission.
		NetworkCoroutine.Instance.StartCoroutine(this.FinishDialogCutscene(playerController));
	}

	private IEnumerator FinishDialogCutscene(PlayerController playerController)
	{
		if (this.finishedDialogCamera)
		{
			// Unparenting keeps the camera alive if the mission's hierarchy is destroyed; it is
			// destroyed here once the dialog cutscene ends.
			this.finishedDialogCamera.transform.parent = null;
		}
		yield return new WaitForSeconds(0.5f);
		// After a half-second pause, waits for any running cutscene for this player, such as the
		// roof one, to finish before the dialog starts.
		while (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
		{
			yield return null;
		}
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(UnitySingleton<WorldMissionManager>.Instance, new List<PlayerController> { playerController }, this.finishedDialogCamera, this.finishedDialog, null);
		if (this.finishedDialogCamera)
		{
			UnityEngine.Object.Destroy(this.finishedDialogCamera.gameObject);
		}
	}

	protected override void OnServerJobFinished()
	{
		base.OnServerJobFinished();
		this.ServerUnsetupHouse();
	}

	private bool IsResourcesAllowed(ConstructionPiece constructionPiece, HawkNetworkBehaviour networkBehaviour)
	{
		// Only bags this job spawned can supply resources to a piece.
		return this.jobInformation.resourceBags.Contains(networkBehaviour);
	}

	private void OnConstructionPieceComplete(ConstructionPiece piece)
	{
		this.money += this.moneyPerBuildingPiece;
	}

	public override void ServerJobFailed(string failedMessage)
	{
		base.ServerJobFailed(failedMessage);
		if (this.house)
		{
			this.house.ServerSetCurrentMode(ConstructionHouseMode.None);
		}
	}

	public override void ServerJobCompleted(PlayerController playerController)
	{
		base.ServerJobCompleted(playerController);
		if (this.money > 0)
		{
			UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, this.money);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Server-side cleanup runs here as well as on job finish; the roof events are unhooked on
		// every peer.
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			this.ServerUnsetupHouse();
		}
		if (this.roofComplete)
		{
			this.roofComplete.onRoofCompleteStart -= this.OnRoofCompleteStart;
			this.roofComplete.onRoofCompleteEnd -= this.OnRoofCompleteEnd;
		}
	}

	public override IHawkMessage GetJobInformationMessage()
	{
		return this.jobInformation;
	}
}
