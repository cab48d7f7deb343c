/*
 * Gates a door behind a clothing check. When a new driver enters the enter/exit interact, the
 * server locks it, checks whether that player is wearing allowedClothesData, and tells all clients
 * to play a Success or Failed animation. Once the animation event clears bAnimationPlaying, the
 * server opens the door on success, unlocks the interact and evacuates it, then locks it again on
 * success. When the last player leaves the trigger, a locked, open door is closed and the interact
 * is unlocked.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementSecretDoorInteract : HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_SUCCESS;

	private byte RPC_CLIENT_FAILURE;

	[SerializeField]
	private ClothingScriptableObject allowedClothesData;

	[SerializeField]
	private Animator animator;

	[SerializeField]
	private AutomaticSingleDoor automaticSingle;

	[SerializeField]
	private ActionEnterExitInteract actionEnterExitInteract;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	/// <summary>
	/// Non-null while a scan is running, which stops a second scan from starting.
	/// </summary>
	private Coroutine scanningCoroutine;

	/// <summary>
	/// Set by the result RPCs and cleared by the animation event; the server's scan waits on this
	/// flag.
	/// </summary>
	private bool bAnimationPlaying;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SUCCESS = networkObject.RegisterRPC(ClientSuccess);
		RPC_CLIENT_FAILURE = networkObject.RegisterRPC(ClientFailure);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		actionEnterExitInteract.onDriverChanged += OnDriverChanged;
		characterTrigger.onServerLastPlayerExit += OnServerLastPlayerExited;
	}

	private void OnServerLastPlayerExited(PlayerCharacter playerCharacter)
	{
		if (actionEnterExitInteract.IsLocked(null) && automaticSingle.IsOpen())
		{
			automaticSingle.CloseDoor();
			actionEnterExitInteract.SetLocked(bLocked: false);
		}
	}

	private IEnumerator ScanningEnumerator(PlayerController playerController)
	{
		PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
		if (playerCharacter)
		{
			if (actionEnterExitInteract)
			{
				actionEnterExitInteract.SetLocked(bLocked: true);
			}
			bool bSuccess = ClothingManager.IsWearing(playerCharacter.GetPlayerCharacterCustomize(), allowedClothesData);
			if (bSuccess)
			{
				networkObject.SendRPC(RPC_CLIENT_SUCCESS, RPCRecievers.All);
			}
			else
			{
				networkObject.SendRPC(RPC_CLIENT_FAILURE, RPCRecievers.All);
			}
			// The door and lock changes wait until the result animation has finished.
			yield return new WaitUntil(() => !bAnimationPlaying);
			if (bSuccess && automaticSingle)
			{
				automaticSingle.OpenDoor();
			}
			if (actionEnterExitInteract)
			{
				actionEnterExitInteract.SetLocked(bLocked: false);
				// Occupants are evacuated after unlocking. On success the interact is locked again
				// and stays that way until OnServerLastPlayerExited closes the door and unlocks
				// it.
				actionEnterExitInteract.EvacuateAll(false);
				if (bSuccess)
				{
					actionEnterExitInteract.SetLocked(bLocked: true);
				}
			}
		}
		scanningCoroutine = null;
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		// Ignores a driver change to nothing, and any change that arrives during a scan or
		// animation.
		if (networkObject.IsServer() && scanningCoroutine == null && !bAnimationPlaying && currentDriver)
		{
			scanningCoroutine = StartCoroutine(ScanningEnumerator(currentDriver));
		}
	}

	public void AnimationEvent_FinishedAnimation()
	{
		bAnimationPlaying = false;
	}

	private void ClientFailure(HawkNetReader reader, HawkRPCInfo info)
	{
		if (info.sender.IsHost && animator)
		{
			bAnimationPlaying = true;
			animator.Play("Failed");
		}
	}

	private void ClientSuccess(HawkNetReader reader, HawkRPCInfo info)
	{
		if (info.sender.IsHost && animator)
		{
			bAnimationPlaying = true;
			animator.Play("Success");
		}
	}
}
