/*
 * Adds a cloud double jump to the wearer. After a jump, the wearer releases jump and presses it
 * again while airborne to get an upward boost and a cloud spawned below their feet. OnJump starts
 * JumpCheck, which polls input each physics step until landing. A double jump sets custom bit 0
 * and starts Cooldown. OnCustomMaskUpdated plays the particles and sound while bit 0 is set.
 * Cooldown clears the bit after the longest particle duration, and its handle blocks the next
 * double jump until then.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using FMODUnity;

public class ClothingCloudPack : ClothingCustom
{
	/// <summary>
	/// Minimum seconds after the jump before the second press counts.
	/// </summary>
	private const float TimeAfterJumpForDoubleJump = 0.1f;

	[SerializeField] private BaseParticle[] baseParticles;
	[SerializeField, EventRef] private string sound;
	[SerializeField] private AssetReference cloudPrefab;
	[SerializeField] private float jumpForce = 10f;

	/// <summary>
	/// Non-null during the cooldown; JumpCheck refuses a double jump until it clears.
	/// </summary>
	private Coroutine cooldownCoroutine;

	private PlayerCharacterMovement movement;
	private Coroutine jumpCoroutine;

	/// <summary>
	/// One yield instruction is reused, so the loop does not allocate a new one each physics step.
	/// </summary>
	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
	private PlayerCharacterInput input;

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		// input is reset because it is only fetched again when movement is found.
		input = null;

		movement = characterCustomize.gameObject.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onJumpCallback += OnJump;
			input = movement.GetComponent<PlayerCharacterInput>();
		}

		OnClothingAllowedCustomChanged(IsAllowedCustom());
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		if (movement)
		{
			movement.onJumpCallback -= OnJump;
		}

		if (cooldownCoroutine != null)
		{
			StopCoroutine(cooldownCoroutine);
			cooldownCoroutine = null;
		}

		if (GetCustomBit(0))
		{
			SetCustomBit(0, false);
		}
	}

	void OnJump(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		if (!IsAllowedCustom())
		{
			return;
		}

		// Only one JumpCheck runs at a time; each new jump restarts the check.
		if (jumpCoroutine != null)
		{
			StopCoroutine(jumpCoroutine);
		}
		jumpCoroutine = StartCoroutine(JumpCheck(movement, rigidbody));
	}

	private IEnumerator JumpCheck(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		float timeSinceJump = Time.time;
		bool bDoubleJump = false;
		bool bInputOff = false;
		// The loop ends on landing, when the custom becomes disallowed, or when movement is
		// destroyed.
		while (movement && (!movement.IsGrounded() || !movement.CanJump()) && IsAllowedCustom())
		{
			// wait till player in mid air
			yield return fixedUpdate;

			float timePassed = Time.time - timeSinceJump;

			// If player release jump, check for 2nd jump
			if (!bInputOff)
			{
				// Jump must be released once before a new press counts, so holding jump from the
				// first jump does not trigger the double jump.
				if (!input.GetLatestInput().bJump)
				{
					bInputOff = true;
				}
			}
			else
			{
				if (input.GetLatestInput().bJump)
				{
					bDoubleJump = true;
				}
			}

			// double jump
			if ((timePassed >= TimeAfterJumpForDoubleJump && cooldownCoroutine == null) && bDoubleJump)
			{
				// Reset the ragdoll momentum and spawn cloud
				PlayerBody playerBody = movement.GetPlayerBody();
				if (!playerBody)
				{
					break;
				}

				// Setting bit 0 makes the mask update play the particles and sound.
				SetCustomBit(0, true);

				// Spawn cloud
				if (cloudPrefab.RuntimeKeyIsValid())
				{
					// The cloud is placed 1 unit below the feet and 0.8 s of horizontal velocity
					// ahead. For example, a velocity of (5, -3, 0) moves it 4 units along x.
					Vector3 position = movement.GetCenterFeetPosition();
					position.y -= 1f;
					Vector3 playerVel = movement.GetVelocity();
					playerVel.y = 0;
					position += playerVel * 0.8f;

					// The vertical ragdoll velocity is set, not added, so any fall speed is
					// replaced by jumpForce.
					playerBody.SetRagdollVelocityY(jumpForce);
					NetworkPrefab.SpawnNetworkPrefab(cloudPrefab, (x) =>
					{
						if (x)
						{
							PuzzleFallingFloor puzzleFallingFloor = x.GetComponent<PuzzleFallingFloor>();
							if (puzzleFallingFloor)
							{
								// A falling-floor cloud is triggered with a 3 s argument; any
								// other prefab vanishes after 3 s.
								puzzleFallingFloor.Trigger(false, 3f);
							}
							else
							{
								VanishComponent.VanishAndDestroy(x.gameObject, 3f);
							}
						}
					}, position, Quaternion.Euler(0f, playerBody.transform.eulerAngles.y, 0f), null, true, true, false, true);
				}

				cooldownCoroutine = StartCoroutine(Cooldown());
				// Allows one double jump per airborne period; the check exits afterwards.
				break;
			}
		}
		jumpCoroutine = null;
	}

	private IEnumerator Cooldown()
	{
		// The cooldown lasts as long as the longest particle duration. With no particles it is 0
		// and ends after one frame.
		float maxDuration = 0f;
		for (int i = 0; i < baseParticles.Length; i++)
		{
			float duration = baseParticles[i].GetLongestDuration();
			if (duration > maxDuration)
			{
				maxDuration = duration;
			}
		}

		float startPassedTime = Time.time;
		while (Time.time - startPassedTime <= maxDuration)
		{
			yield return null;
		}

		cooldownCoroutine = null;
		SetCustomBit(0, false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		if (GetCustomBit(0))
		{
			for (int i = 0; i < baseParticles.Length; i++)
			{
				baseParticles[i].Play();
			}

			if (!string.IsNullOrEmpty(sound) && movement)
			{
				// The sound is attached to the player body, so it follows the wearer.
				RuntimeManager.PlayOneShotAttached(sound, movement.GetPlayerBody().gameObject);
			}
		}
	}

	protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
	{
		base.OnClothingAllowedCustomChanged(bAllowedCustom);
	}
}
