/*
 * Lets a player seat their active pet in a bed and take it back out, through an interaction that
 * the server decides. RequestEnter sends the player's network ID to the server, which accepts it
 * only from that player's owner or from the host. The server then toggles: an active pet already
 * in this bed is unassigned and set following, while a following pet is moved to petSeatTransform
 * and stopped. Each assign and unassign is mirrored to clients by RPC, and clients ask for the
 * current list at network start. Before each camera culls, only one pet in the bed is left visible
 * to that camera.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[DisallowMultipleComponent]
public class PetBedActionInteract : HawkNetworkSubBehaviour, IActionEnterExitInteract
{
	/// <summary>
	/// Pets in this bed in the order they were assigned; index 0 is the one shown when the viewer's
	/// active pet is elsewhere.
	/// </summary>
	private List<Pet> pets = new List<Pet>();

	private byte RPC_SERVER_REQUEST_ENTER;

	private byte RPC_CLIENT_REQUEST_SUCCEEDED;

	private byte RPC_CLIENT_REQUEST_FAILED;

	private byte RPC_CLIENT_ASSIGN_PET;

	private byte RPC_CLIENT_UNASSIGN_PET;

	private byte RPC_SERVER_REQUEST_PETS;

	[SerializeField]
	private Transform petSeatTransform;

	private PetBed petBed;

	private string stopPetFollowing_text;

	private string startPetFollowing_text;

	private string youdonthaveapetfollowing_text;

	/// <summary>
	/// Hooks both camera callbacks only if the camera manager exists at enable time.
	/// </summary>
	private void OnEnable()
	{
		if (UnitySingleton<GameplayCameraManager>.Instance)
		{
			UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
			UnitySingleton<GameplayCameraManager>.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
		}
	}

	private void OnDisable()
	{
		if (UnitySingleton<GameplayCameraManager>.InstanceExists)
		{
			UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.RemoveCallback(OnCameraPreCull);
			UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPostRender.RemoveCallback(OnCameraPostRender);
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
		RPC_CLIENT_REQUEST_SUCCEEDED = networkObject.RegisterRPC(ClientRequestSucceeded);
		RPC_CLIENT_REQUEST_FAILED = networkObject.RegisterRPC(ClientRequestFailed);
		RPC_CLIENT_ASSIGN_PET = networkObject.RegisterRPC(ClientAssignPet);
		RPC_CLIENT_UNASSIGN_PET = networkObject.RegisterRPC(ClientUnassignPet);
		RPC_SERVER_REQUEST_PETS = networkObject.RegisterRPC(ServerRequestPets);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		petBed = GetComponent<PetBed>();
		// Every instance asks the server for the bed's pets, and ServerRequestPets ignores the
		// request when it comes from the host.
		networkObject.SendRPC(RPC_SERVER_REQUEST_PETS, RPCRecievers.Server);
	}

	/// <summary>
	/// Runs on the server for a validated request. The in-bed check comes before the following
	/// check, so the same interaction toggles the pet between bed and following.
	/// </summary>
	private void PetEnterExited(PlayerController playerController)
	{
		if (!playerController)
		{
			return;
		}
		if (IsPetInBed(playerController))
		{
			PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
			if (playerControllerPet)
			{
				Pet activePet = playerControllerPet.GetActivePet();
				if (activePet)
				{
					UnassignPet(activePet);
				}
			}
		}
		else if (IsPetFollowingThem(playerController))
		{
			PlayerControllerPet playerControllerPet2 = playerController.GetPlayerControllerPet();
			if (playerControllerPet2 && petSeatTransform)
			{
				Pet activePet2 = playerControllerPet2.GetActivePet();
				if (activePet2)
				{
					AssignPet(activePet2);
				}
			}
		}
		ServerRequestFailed(playerController);
	}

	public void RequestEnter(PlayerController playerController)
	{
		if (networkObject != null)
		{
			// Only the player's network ID is sent, and the server resolves it back to a player.
			networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	public void RequestExit(PlayerController playerController)
	{
	}

	public void ServerSuccessfullyEntered(PlayerController playerController)
	{
	}

	public void ServerSuccessfullyExited(PlayerController playerController)
	{
	}

	public void ServerFailedRequest(PlayerController playerController)
	{
	}

	/// <summary>
	/// Runs per camera, using that camera's player. If that player's active pet is in this bed,
	/// only that pet is shown; otherwise only the first listed pet is. Example: with pets [A, B, C]
	/// and active pet B, B is visible and A and C are hidden; with the active pet elsewhere, only A
	/// is visible.
	/// </summary>
	private void OnCameraPreCull(GameplayCamera gameplayCamera)
	{
		if (gameplayCamera.GetPlayerController() is null)
		{
			return;
		}
		PlayerControllerPet playerControllerPet = gameplayCamera.GetPlayerController().GetPlayerControllerPet();
		if (playerControllerPet is null)
		{
			return;
		}
		bool bActivePetInBed = false;
		for (int i = 0; i < pets.Count; i++)
		{
			Pet pet = pets[i];
			if (pet is not null)
			{
				// Overwritten on each pass, but the loop stops at the first match, so the flag
				// ends true only if some pet equals the active pet.
				bActivePetInBed = pet == playerControllerPet.GetActivePet();
				if (bActivePetInBed)
				{
					break;
				}
			}
		}
		if (bActivePetInBed)
		{
			for (int j = 0; j < pets.Count; j++)
			{
				Pet pet = pets[j];
				if (pet is not null)
				{
					PetRenderer petRenderer = pet.GetPetRenderer();
					if (pet == playerControllerPet.GetActivePet())
					{
						petRenderer.SetVisible(bVisible: true);
					}
					else
					{
						petRenderer.SetVisible(bVisible: false);
					}
				}
			}
		}
		else
		{
			if (pets.Count <= 0)
			{
				return;
			}
			Pet pet = pets[0];
			if (pet is not null)
			{
				pet.GetPetRenderer().SetVisible(bVisible: true);
			}
			for (int k = 1; k < pets.Count; k++)
			{
				pet = pets[k];
				if (pet is not null)
				{
					pet.GetPetRenderer().SetVisible(bVisible: false);
				}
			}
		}
	}

	private void OnCameraPostRender(GameplayCamera gameplayCamera)
	{
	}

	private void OnPetDestroyed(HawkNetworkObject networkObject)
	{
		pets.RemoveAll((Pet x) => !x);
		Pet pet = pets.Find((Pet x) => x.networkObject == networkObject);
		UnassignPet(pet);
	}

	/// <summary>
	/// Runs on every instance: each one registers the destroy callback and adds the pet to the
	/// list, but only the server seats the pet, stops it following and broadcasts. Assigning the
	/// same pet twice adds it twice.
	/// </summary>
	public void AssignPet(Pet pet)
	{
		if (pet)
		{
			pet.networkObject.onDestroy.AddCallback(OnPetDestroyed);
			pets.Add(pet);
			if (networkObject.IsServer())
			{
				PetMovement petMovement = pet.GetPetMovement();
				if (petMovement)
				{
					// Seating only happens when the pet has a PetMovement.
					pet.transform.SetPositionAndRotation(petSeatTransform.position, petSeatTransform.rotation);
					petMovement.SetPetFollowing(bPetFollowing: false);
				}
				networkObject.SendRPC(RPC_CLIENT_ASSIGN_PET, RPCRecievers.All, pet.networkObject.GetNetworkID());
			}
		}
	}

	/// <summary>
	/// Mirror of AssignPet; List.Remove takes out only the first occurrence.
	/// </summary>
	public void UnassignPet(Pet pet)
	{
		if (pet)
		{
			pet.networkObject.onDestroy.RemoveCallback(OnPetDestroyed);
			pets.Remove(pet);
			if (networkObject.IsServer())
			{
				PetMovement petMovement = pet.GetPetMovement();
				if (petMovement)
				{
					petMovement.SetPetFollowing(bPetFollowing: true);
				}
				networkObject.SendRPC(RPC_CLIENT_UNASSIGN_PET, RPCRecievers.All, pet.networkObject.GetNetworkID());
			}
		}
	}

	public void EvaculateAllPets()
	{
		// Walks backwards because UnassignPet removes entries from this same list.
		for (int i = pets.Count - 1; i >= 0; i--)
		{
			UnassignPet(pets[i]);
		}
	}

	private void ServerRequestSucceeded(PlayerController playerController)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// Sent only to the connection that owns the requesting player.
		networkObject.SendRPC(RPC_CLIENT_REQUEST_SUCCEEDED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
	}

	private void ServerRequestFailed(PlayerController playerController)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_REQUEST_FAILED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
	}

	private void ServerRequestPets(HawkNetReader reader, HawkRPCInfo info)
	{
		// The host shares the server's list, so only remote clients get replays, one assign RPC
		// per living pet.
		if (!networkObject.IsServer() || info.sender.IsHost)
		{
			return;
		}
		for (int i = 0; i < pets.Count; i++)
		{
			Pet pet = pets[i];
			if (pet)
			{
				networkObject.SendRPC(RPC_CLIENT_ASSIGN_PET, info.sender, pet.networkObject.GetNetworkID());
			}
		}
	}

	private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		// Accepted only from the connection that owns that player, or from the host.
		if (playerControllerByNetworkID && (playerControllerByNetworkID.networkObject.GetOwner() == info.sender || info.sender.IsHost))
		{
			PetEnterExited(playerControllerByNetworkID);
		}
	}

	private void ClientRequestFailed(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerControllerByNetworkID)
		{
			PlayerControllerInteractor playerControllerInteractor = playerControllerByNetworkID.GetPlayerControllerInteractor();
			if (playerControllerInteractor)
			{
				playerControllerInteractor.OnFailedActionRequest(this);
			}
		}
	}

	private void ClientRequestSucceeded(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerControllerByNetworkID)
		{
			PlayerControllerInteractor playerControllerInteractor = playerControllerByNetworkID.GetPlayerControllerInteractor();
			if (playerControllerInteractor)
			{
				playerControllerInteractor.OnEnteredAction(this);
			}
		}
	}

	private void ClientUnassignPet(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			// Unlike assign, the pet is looked up immediately, and nothing happens if it is not
			// found.
			Pet pet = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<Pet>(reader.ReadUInt32());
			if (pet)
			{
				UnassignPet(pet);
			}
		}
	}

	private void ClientAssignPet(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			// The pet may not exist on this client yet when the RPC arrives, so assignment waits
			// until it is available and then checks that both the bed and the pet still exist.
			NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Pet>(reader.ReadUInt32(), delegate(Pet x)
			{
				if (this && gameObject && x)
				{
					AssignPet(x);
				}
			}));
		}
	}

	public virtual int GetOrderID()
	{
		return 0;
	}

	public bool IsPetInBed(Pet pet)
	{
		return pets.Contains(pet);
	}

	/// <summary>
	/// True only when the player's active pet is in this bed.
	/// </summary>
	public bool IsPetInBed(PlayerController playerController)
	{
		PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
		if (playerControllerPet)
		{
			Pet activePet = playerControllerPet.GetActivePet();
			if (activePet && pets.Contains(activePet))
			{
				return true;
			}
		}
		return false;
	}

	public bool IsPetFollowingThem(PlayerController playerController)
	{
		PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
		if (playerControllerPet)
		{
			Pet activePet = playerControllerPet.GetActivePet();
			if (activePet)
			{
				PetMovement petMovement = activePet.GetPetMovement();
				if (petMovement)
				{
					return petMovement.IsPetFollowing();
				}
			}
		}
		return false;
	}

	public bool HasActivePet(PlayerController playerController)
	{
		PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
		if (playerControllerPet)
		{
			// The Unity object converts to bool, so this is true when an active pet exists and has
			// not been destroyed.
			return playerControllerPet.GetActivePet();
		}
		return false;
	}

	/// <summary>
	/// Following is checked before in-bed, and anything else falls through to the no-pet-following
	/// text. Each localized string is fetched on first use and cached, and an empty result is
	/// looked up again next time.
	/// </summary>
	public string GetInteractString(PlayerController playerController)
	{
		if (HasActivePet(playerController))
		{
			if (IsPetFollowingThem(playerController))
			{
				if (string.IsNullOrEmpty(stopPetFollowing_text))
				{
					stopPetFollowing_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PetBed_StopPetFollowing");
				}
				return stopPetFollowing_text;
			}
			if (IsPetInBed(playerController))
			{
				if (string.IsNullOrEmpty(startPetFollowing_text))
				{
					startPetFollowing_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PetBed_StartPetFollowing");
				}
				return startPetFollowing_text;
			}
		}
		if (string.IsNullOrEmpty(youdonthaveapetfollowing_text))
		{
			youdonthaveapetfollowing_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PetBed_YouDontHaveAPetFollowingYou");
		}
		return youdonthaveapetfollowing_text;
	}

	/// <summary>
	/// The key shows only when the player has an active pet that is either in this bed or following
	/// them.
	/// </summary>
	public bool IsInteractKeyDisplayed(PlayerController playerController)
	{
		if (HasActivePet(playerController))
		{
			if (!IsPetInBed(playerController))
			{
				return IsPetFollowingThem(playerController);
			}
			return true;
		}
		return false;
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}

	public bool IsAvaliableToEnter(PlayerController playerController)
	{
		return true;
	}

	private void OnDrawGizmos()
	{
		if (petSeatTransform)
		{
			Gizmos.color = Color.blue;
			// The unit cube is lifted half a unit, so its bottom sits at seat height.
			Gizmos.DrawWireCube(petSeatTransform.transform.position + Vector3.up * 0.5f, Vector3.one);
		}
	}
}
