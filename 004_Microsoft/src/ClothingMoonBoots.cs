/*
 * Adds a mid-air second jump. OnClothesReady hooks OnJump into the movement's jump callback, and
 * each jump starts JumpCheck, which steps with physics while the character is airborne. If the
 * jump button is released and then pressed again at least 0.1 s after the jump, and no cooldown is
 * running, it sets the ragdoll's vertical velocity to jumpForce, sets custom bit 0 and starts
 * Cooldown. Cooldown clears the bit again. Any mask update with bit 0 set plays the particles and
 * a one-shot sound. The allowed state is shown through the shader's _Progress value.
 */
using System.Collections;
using FMODUnity;
using Rewired;
using UnityEngine;

public class ClothingMoonBoots : ClothingCustom
{
	private const float TimeAfterJumpForDoubleJump = 0.1f;

	[SerializeField]
	private BaseParticle[] baseParticles;

	[SerializeField]
	private float jumpForce = 15f;

	[SerializeField]
	[EventRef]
	private string sound;

	/// <summary>
	/// One shared yield object, so JumpCheck advances once per physics step.
	/// </summary>
	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	/// <summary>
	/// Non-null while a cooldown runs; JumpCheck will not boost during that time, so there is one
	/// boost per cooldown.
	/// </summary>
	private Coroutine cooldownCoroutine;

	private Coroutine jumpCoroutine;

	private PlayerCharacterMovement movement;

	private PlayerCharacterInput input;

	private SkinnedMeshRenderer skinnedMesh;

	private MaterialPropertyBlock propertyBlock;

	private static int Shader_Progress_ID = Shader.PropertyToID("_Progress");

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		skinnedMesh = clothingPiece.GetSkinnedMeshRenderer();
		// Cleared first, so input is set only when a movement component is found on this
		// character.
		input = null;
		movement = characterCustomize.gameObject.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onJumpCallback += OnJump;
			input = movement.GetComponent<PlayerCharacterInput>();
		}
		propertyBlock = clothingPiece.GetPropertyBlock();
		// Applies the shader progress for the current allowed state as soon as the piece is ready.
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
			SetCustomBit(0, bOn: false);
		}
	}

	private void OnJump(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		if (IsAllowedCustom())
		{
			// Each new jump restarts the check, with a fresh start time.
			if (jumpCoroutine != null)
			{
				StopCoroutine(jumpCoroutine);
			}
			jumpCoroutine = StartCoroutine(JumpCheck(movement, rigidbody));
		}
	}

	private IEnumerator JumpCheck(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		float timeSinceJump = Time.time;
		bool bDoubleJump = false;
		bool bInputOff = false;
		// The loop ends without a boost once the character is grounded and able to jump, when the
		// movement is gone, or when custom use is no longer allowed.
		while (movement && (!movement.IsGrounded() || !movement.CanJump()) && IsAllowedCustom())
		{
			yield return fixedUpdate;
			float timeSinceJump2 = Time.time - timeSinceJump;
			// Two phases: first the jump button must be seen released, and only a later press
			// counts, so holding the original jump never triggers a boost.
			if (!bInputOff)
			{
				if (!input.GetLatestInput().bJump)
				{
					bInputOff = true;
				}
			}
			else if (input.GetLatestInput().bJump)
			{
				bDoubleJump = true;
			}
			// bDoubleJump stays true once set. For example, a press at 0.05 s is held back here
			// and the boost fires on the first step at 0.1 s or later, provided no cooldown is
			// running.
			if (timeSinceJump2 < 0.1f || cooldownCoroutine != null || !bDoubleJump)
			{
				continue;
			}
			if (!bDoubleJump)
			{
				break;
			}
			PlayerBody playerBody = movement.GetPlayerBody();
			if (playerBody == null)
			{
				break;
			}
			// Replaces the vertical velocity instead of adding to it, so the boost height does not
			// depend on the fall speed; the default is 15.
			playerBody.SetRagdollVelocityY(jumpForce);
			SetCustomBit(0, bOn: true);
			cooldownCoroutine = StartCoroutine(Cooldown());
			break;
		}
		// Cleared so that OnJump has nothing to stop next time.
		jumpCoroutine = null;
	}

	private IEnumerator Cooldown()
	{
		float maxDuration = 0f;
		// The cooldown lasts as long as the longest particle. Durations of 0.8 and 1.5 give 1.5 s.
		// An empty array gives 0, which ends after a single frame.
		for (int i = 0; i < baseParticles.Length; i++)
		{
			float longestDuration = baseParticles[i].GetLongestDuration();
			if (longestDuration > maxDuration)
			{
				maxDuration = longestDuration;
			}
		}
		float timeMark = Time.time;
		while (Time.time - timeMark <= maxDuration)
		{
			yield return null;
		}
		// The coroutine is cleared before the bit, so the next boost can start as soon as the bit
		// drops.
		cooldownCoroutine = null;
		SetCustomBit(0, bOn: false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// Effects play on any mask update where bit 0 is set, not only when it first turns on.
		if (!GetCustomBit(0))
		{
			return;
		}
		for (int i = 0; i < baseParticles.Length; i++)
		{
			baseParticles[i].Play();
		}
		if (!string.IsNullOrEmpty(sound) && movement)
		{
			FMODUnity.RuntimeManager.PlayOneShotAttached(sound, movement.GetPlayerBody().gameObject);
			return;
		}
	}

	protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
	{
		base.OnClothingAllowedCustomChanged(bAllowedCustom);
		// Sets 1 when custom use is allowed and 0 when not, and applies it to material index 1 of
		// the skinned mesh.
		propertyBlock.SetFloat(Shader_Progress_ID, IsAllowedCustom() ? 1 : 0);
		if (skinnedMesh)
		{
			((Renderer)skinnedMesh).SetPropertyBlock(propertyBlock, 1);
		}
	}
}
