/*
 * Lets the wearer drop bananas from a backpack. Custom bit 0 is the placement request and bit 1
 * marks the backpack animation. A local press sets bit 0, and on the server the mask update starts
 * ServerBananaCutscene. The cutscene sets bit 1, waits for the Play state to finish, clears bit 1,
 * and clears bit 0 half a second later. Mask updates start the Play animation once each time bit 1
 * turns on. The animation's event spawns a banana on the server. Spawned bananas and their peels
 * are tracked, so peels beyond five are vanished oldest first and all of them are removed when the
 * clothing is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class ClothingBananaBackpack : ClothingCustom
{
	/// <summary>
	/// Peel cap: the sixth tracked peel causes the oldest one to be vanished.
	/// </summary>
	private const int MaxBananaPeels = 5;

	[SerializeField] private Animator backpackAnimator;

	[SerializeField] private AssetReference bananaSpawnPrefab;
	[SerializeField] private Transform bananaSpawnTransform;

	[SerializeField] private LocalizedString placeBananaText;

	private Coroutine serverBananaCoroutine;

	/// <summary>
	/// Entries leave these lists through onDestroy callbacks, and both lists are cleared when the
	/// clothes are destroyed.
	/// </summary>
	private List<HawkNetworkBehaviour> spawnedBananas = new List<HawkNetworkBehaviour>();
	private List<HawkNetworkBehaviour> spawnedBananaPeels = new List<HawkNetworkBehaviour>();

	/// <summary>
	/// Edge flag so the crossfade starts only when bit 1 turns on, not on every update while it
	/// stays on.
	/// </summary>
	private bool bPlayedBackpackAnimation;

	private void OnDisable()
	{
		// Clears the flags the cutscene would have cleared, so bit 0 does not stay set and block
		// later placements.
		if (serverBananaCoroutine != null)
		{
			serverBananaCoroutine = null;
			SetCustomBit(1, false);
			SetCustomBit(0, false);
		}

		SetInputHintVisible(false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		if (IsReadyToPlaceBanana() && bInputEnabled && !bInEnteredAction && IsAllowedCustom())
		{
			SetInputHintVisible(true);
		}
		else
		{
			SetInputHintVisible(false);
		}
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// The null check stops later updates, such as bit 1 changing while bit 0 is still set,
		// from starting a second cutscene.
		if (IsServer() && !IsReadyToPlaceBanana() && serverBananaCoroutine == null)
		{
			serverBananaCoroutine = StartCoroutine(ServerBananaCutscene());
		}

		if (IsBackpackAnimationPlaying())
		{
			if (!bPlayedBackpackAnimation)
			{
				bPlayedBackpackAnimation = true;
				// Play animation client side
				if (backpackAnimator)
				{
					backpackAnimator.CrossFadeInFixedTime("Play", 0.2f);
				}
			}
		}
		else
		{
			bPlayedBackpackAnimation = false;
		}
	}

	#region Clothing

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		SetCustomBit(0, false);
		SetCustomBit(1, false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		// Entries for objects that were already destroyed test false and are skipped; the lists
		// are cleared afterwards.
		for (int i = spawnedBananas.Count - 1; i >= 0; i--)
		{
			if (spawnedBananas[i])
			{
				VanishComponent.VanishAndDestroy(spawnedBananas[i].gameObject);
			}
		}
		spawnedBananas.Clear();

		for (int i = spawnedBananaPeels.Count - 1; i >= 0; i--)
		{
			if (spawnedBananaPeels[i])
			{
				VanishComponent.VanishAndDestroy(spawnedBananaPeels[i].gameObject);
			}
		}
		spawnedBananaPeels.Clear();

		SetInputHintVisible(false);
	}

	#endregion

	#region Animations

	public void AnimationEvent_SpawnBanana()
	{
		if (IsServer())
		{
			if (bananaSpawnTransform)
			{
				// The spawn callback checks that this backpack still exists and is active. If it
				// is not, the new banana is destroyed and not tracked.
				NetworkPrefab.SpawnNetworkPrefab(bananaSpawnPrefab, (x) =>
				{
					if (x)
					{
						if (!this || !this.gameObject || !this.gameObject.activeInHierarchy)
						{
							x.networkObject.Destroy();
							return;
						}

						spawnedBananas.Add(x);
						x.onDestroy.AddCallback(OnBananaDestroyed);

						BananaToPeel bananaToPeel = x.GetComponent<BananaToPeel>();
						if (bananaToPeel)
						{
							// Peels made from this banana are reported back here, so the cap
							// applies to this backpack's peels.
							bananaToPeel.onServerBananaPeelSpawned += OnServerBananaPeelSpawned;
						}
					}
				}, bananaSpawnTransform.position, bananaSpawnTransform.rotation, null, true, false, false, true);
			}
		}
	}

	private void OnServerBananaPeelSpawned(HawkNetworkBehaviour networkBehaviour)
	{
		networkBehaviour.onDestroy.AddCallback(OnBananaPeelDestroyed);
		spawnedBananaPeels.Add(networkBehaviour);
		// Example: with five peels tracked, a sixth makes Count 6, so index 0 is vanished and
		// removed, leaving five.
		if (spawnedBananaPeels.Count > MaxBananaPeels)
		{
			// Remove oldest one
			HawkNetworkBehaviour networkBehaviour2 = spawnedBananaPeels[0];
			if (networkBehaviour2)
			{
				VanishComponent.VanishAndDestroy(networkBehaviour2.gameObject);
			}
			spawnedBananaPeels.RemoveAt(0);
		}
	}

	private void OnBananaPeelDestroyed(HawkNetworkBehaviour networkBehaviour)
	{
		// Remove returns false with no effect if the cap has already dropped this peel.
		spawnedBananaPeels.Remove(networkBehaviour);
	}

	private void OnBananaDestroyed(HawkNetworkBehaviour networkBehaviour)
	{
		spawnedBananas.Remove(networkBehaviour);
	}

	#endregion

	private IEnumerator ServerBananaCutscene()
	{
		SetCustomBit(1, true);

		yield return new WaitUntil(() =>
		{
			AnimatorStateInfo stateInfo = backpackAnimator.GetCurrentAnimatorStateInfo(0);
			// Waits until the animator is in the Play state and has passed the end of one run.
			return stateInfo.IsName("Play") && stateInfo.normalizedTime > 1f;
		});

		SetCustomBit(1, false);

		// Bit 0 stays set for another half second, which keeps the hint hidden and presses
		// ignored.
		yield return new WaitForSeconds(0.5f);

		SetCustomBit(0, false);

		serverBananaCoroutine = null;
	}

	private void SetInputHintVisible(bool bVisible)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
		if (!playerControllerInputHint)
		{
			return;
		}

		if (bVisible)
		{
			playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), placeBananaText.GetLocalizedString(), OnAction, 0, false);
		}
		else
		{
			playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
		}
	}

	private void OnAction(InputHintData hintData, Rewired.Player player)
	{
		int actionID = GetInputHintActionID();
		if (player.GetButtonDown(actionID))
		{
			ClientRequestPlaceBanana();
		}
	}

	private void ClientRequestPlaceBanana()
	{
		if (IsReadyToPlaceBanana())
		{
			// The client only sets the request bit; the server's mask update starts the cutscene.
			SetCustomBit(0, true);
		}
	}

	private bool IsReadyToPlaceBanana()
	{
		return !GetCustomBit(0);
	}

	private bool IsBackpackAnimationPlaying()
	{
		return GetCustomBit(1);
	}
}
