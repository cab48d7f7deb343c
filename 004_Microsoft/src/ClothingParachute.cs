/*
 * Parachute top. Custom bit 0 means the parachute is offered, and bit 1 means the chute is out.
 * ClothingUpdate sets bit 0 while the player is falling freely, and the input hint toggles bit 1.
 * OnCustomMaskUpdated drives the animator's bChuteOut, stops normal movement and, on the server,
 * wakes the ragdoll. While the chute is out, OnSimulateInput steers the hip rigidbody and caps the
 * fall speed. Update tracks falling, trails, the loop-sound speed and the canopy's facing. On the
 * server, Update closes the chute on landing or when use is disallowed, and may reload the saved
 * top. Animation events start and stop the loop sound and play a rumble.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingParachute : ClothingCustom
{
	/// <summary>
	/// Compared with the squared horizontal speed, so trails appear above about 17.3 units per
	/// second, since √300 ≈ 17.32.
	/// </summary>
	private const float TrailShowSpeedSqr = 300f;

	/// <summary>
	/// Downward speed cap, applied as a clamp of -3 on the hip's vertical velocity.
	/// </summary>
	private const float MaxFall = 3f;

	/// <summary>
	/// Rewired action name for the boost hint; holding sprint raises the forward speed multiplier.
	/// </summary>
	private const string Rewired_ParachuteBoost = "Sprint";

	[SerializeField]
	private Animator parachuteAnimator;

	[SerializeField]
	private LocalizedString deployParachuteText;

	[SerializeField]
	private LocalizedString cutParachuteText;

	[SerializeField]
	private LocalizedString boostText;

	[SerializeField]
	private float movementSpeedMul = 1.5f;

	[SerializeField]
	private float movementSprintSpeedMul = 3.5f;

	[SerializeField]
	private Transform parachuteTransform;

	[SerializeField]
	private TrailRenderer[] trailRenderers;

	[SerializeField]
	private Transform soundTransform;

	[SerializeField]
	[EventRef]
	private string loopSound = "event:/Objects/Objects_Parachute_Loop";

	[SerializeField]
	private PlayerRumbleDataScriptableObject chuteOutRumbleData;

	private PlayerCharacterMovement movement;

	private RagdollController ragdollController;

	/// <summary>
	/// Despite the name, this is the last time the vertical velocity was above -0.5. IsFalling
	/// compares against it.
	/// </summary>
	private float timeSinceFalling;

	/// <summary>
	/// Set the first time the chute comes out; until then TryReplaceClothing does nothing.
	/// </summary>
	private bool bHasHadChuteOutBefore;

	private EventInstance loopInstance;

	protected override void Update()
	{
		base.Update();
		bool bEmitTrails = false;
		if (movement)
		{
			Vector3 velocity = movement.GetVelocity();
			// A vertical speed of -0.3 keeps resetting the timestamp, while a steady -2 for 0.6 s
			// makes IsFalling true.
			if (velocity.y > -0.5f)
			{
				timeSinceFalling = Time.time;
			}
			Vector3 horizontalVelocity = velocity;
			horizontalVelocity.y = 0f;
			// Trails need both an open chute and a fast horizontal speed.
			if (IsChuteOut() && horizontalVelocity.sqrMagnitude > TrailShowSpeedSqr)
			{
				bEmitTrails = true;
			}
			if (loopInstance.isValid())
			{
				// The Speed parameter receives the squared total speed, not the speed itself.
				loopInstance.setParameterByName("Speed", velocity.sqrMagnitude);
			}
			if (IsChuteOut() && parachuteTransform && parachuteAnimator)
			{
				// As a ragdoll, the canopy follows only the animator's yaw; otherwise it faces the
				// direction of horizontal travel.
				if (ragdollController && ragdollController.IsActiveRagdoll())
				{
					parachuteTransform.rotation = Quaternion.AngleAxis(parachuteAnimator.transform.eulerAngles.y, Vector3.up);
				}
				else
				{
					parachuteTransform.rotation = Quaternion.FromToRotation(Vector3.forward, horizontalVelocity.normalized);
				}
			}
		}
		SetTrailRenderersEmitting(bEmitTrails);
		// Only the server closes the chute.
		if (!IsServer())
		{
			return;
		}
		// Closes the chute when custom use is disallowed, or when grounded and no longer falling.
		// It tries to restore the saved top first.
		if (!IsAllowedCustom() || (movement && movement.IsGrounded() && !IsFalling()))
		{
			TryReplaceClothing();
			SetChuteOut(bChuteOut: false);
		}
	}

	public void AnimationEvent_ChuteOut()
	{
		if (clothingPiece)
		{
			CharacterCustomize characterCustomize = clothingPiece.GetCharacterCustomize();
			if (characterCustomize)
			{
				PlayerCharacter playerCharacter = characterCustomize.GetComponent<PlayerCharacter>();
				if (playerCharacter)
				{
					PlayerController playerController = playerCharacter.GetPlayerController();
					if (playerController && playerController.IsLocal() && chuteOutRumbleData)
					{
						chuteOutRumbleData.PlayOneShot(playerController);
					}
				}
			}
		}
	}

	public void AnimationEvent_StartParachuteLoopSound()
	{
		if (!loopInstance.isValid() && !string.IsNullOrEmpty(loopSound))
		{
			loopInstance = FMODUnity.RuntimeManager.CreateInstance(loopSound);
			FMODUnity.RuntimeManager.AttachInstanceToGameObject(loopInstance, soundTransform);
			loopInstance.start();
		}
	}

	public void AnimationEvent_StopParachuteLoopSound()
	{
		if (loopInstance.isValid())
		{
			loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			loopInstance.release();
			loopInstance.clearHandle();
		}
	}

	private void TryReplaceClothing()
	{
		// Does nothing until the chute has been out at least once.
		if (!playerController || !bHasHadChuteOutBefore)
		{
			return;
		}
		PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
		if (playerControllerInteractor && !playerControllerInteractor.HasEnteredAction())
		{
			SavePlayerPersistentData playerPersistentData = playerController.GetPlayerPersistentData();
			// Reloads only when the saved top differs from this piece's GUID.
			if (playerPersistentData != null && playerPersistentData.CurrentClothes.ClothingTop.clothingPrefabGUID != clothingPiece.GetGuid())
			{
				playerController.ServerLoadSavedClothesOnActivePlayer(ClothingSelectionType.Top);
			}
		}
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		bool bIsFalling = IsFalling();
		bool bIsChuteOut = IsChuteOut();
		// Bit 0 turns on while falling with input enabled and no entered action, and it stays on
		// while the chute is out, so the cut hint remains. Both cases are masked by the allowed
		// state. For example, falling but disallowed gives false.
		bool bSet = (!bInEnteredAction && bInputEnabled && bIsFalling) || bIsChuteOut;
		bSet &= IsAllowedCustom();
		SetCustomBit(0, bSet);
		// Entering an action cuts the chute.
		if (bIsChuteOut && bInEnteredAction)
		{
			SetChuteOut(bChuteOut: false);
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		// Clears both bits and the sticky flag, so a new piece starts closed and will not reload
		// clothing.
		SetCustomBit(0, bOn: false);
		SetChuteOut(bChuteOut: false);
		bHasHadChuteOutBefore = false;
		ragdollController = characterCustomize.GetComponent<RagdollController>();
		movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			// Unsubscribed in OnClothesDestroy, together with the interactor's onEnteredAction.
			movement.onSimulateInput += OnSimulateInput;
		}
		PlayerCharacter playerCharacter = characterCustomize.GetComponent<PlayerCharacter>();
		if (playerCharacter)
		{
			PlayerController playerController = playerCharacter.GetPlayerController();
			if (playerController)
			{
				PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
				if (playerControllerInteractor)
				{
					playerControllerInteractor.onEnteredAction += OnEnteredAction;
				}
			}
		}
		SetTrailRenderersEmitting(bEmitting: false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);
		movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onSimulateInput -= OnSimulateInput;
			// Removed here so the character is not left with movement stopped after the piece
			// goes.
			movement.RemoveStopMovement(this);
		}
		PlayerCharacter playerCharacter = characterCustomize.GetComponent<PlayerCharacter>();
		if (playerCharacter)
		{
			PlayerController playerController = playerCharacter.GetPlayerController();
			if (playerController)
			{
				PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
				if (playerControllerInteractor)
				{
					playerControllerInteractor.onEnteredAction -= OnEnteredAction;
				}
			}
		}
		SetChuteOut(bChuteOut: false);
		SetTrailRenderersEmitting(bEmitting: false);
		SetInputHintVisible_UseParachute(bVisible: false);
		SetInputHintVisible_Boost(bVisible: false);
		if (loopInstance.isValid())
		{
			loopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			loopInstance.release();
			loopInstance.clearHandle();
		}
	}

	private void OnEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
	{
		TryReplaceClothing();
	}

	private void OnSimulateInput(PlayerCharacterMovement movement, PlayerInput playerInput, bool bInputEnabled)
	{
		if (!IsChuteOut())
		{
			return;
		}
		Rigidbody hipRigidbody = movement.GetHipRigidbody();
		if (hipRigidbody != null)
		{
			Vector3 velocity = hipRigidbody.velocity;
			// As a ragdoll, the hip velocity is blended in local space. With t = fixedDeltaTime ×
			// 3 (0.06 at a 0.02 s step), z moves 6% per step toward 12 at full forward, or 28 when
			// sprinting, and x moves toward 7.5 at full sideways input.
			if (ragdollController && ragdollController.IsActiveRagdoll())
			{
				velocity = hipRigidbody.transform.InverseTransformVector(velocity);
				float t = Time.fixedDeltaTime * 3f;
				float forwardSpeedMul = playerInput.bSprint ? movementSprintSpeedMul : movementSpeedMul;
				velocity.x = Mathf.Lerp(velocity.x, movementSpeedMul * 5f * playerInput.horizontal, t);
				velocity.z = Mathf.Lerp(velocity.z, forwardSpeedMul * 8f * playerInput.vertical, t);
				velocity = hipRigidbody.transform.TransformVector(velocity);
			}
			// Clamps only the lower bound, so upward speed passes through unchanged. This also
			// applies when the character is not a ragdoll.
			velocity.y = Mathf.Clamp(velocity.y, -MaxFall, velocity.y);
			hipRigidbody.velocity = velocity;
		}
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		if (parachuteAnimator)
		{
			string name = "bChuteOut";
			bool bIsChuteOut = IsChuteOut();
			if (bIsChuteOut)
			{
				// Sticky: nothing resets it until OnClothesReady.
				bHasHadChuteOutBefore = true;
			}
			// Side effects run only when the animator value changes, so updates to other bits do
			// not add stop-movement again.
			if (parachuteAnimator.GetBool(name) != bIsChuteOut)
			{
				parachuteAnimator.SetBool(name, bIsChuteOut);
				if (movement)
				{
					if (bIsChuteOut)
					{
						if (ragdollController && IsServer())
						{
							ragdollController.Wakeup(true);
						}
						movement.AddStopMovement(this);
					}
					else
					{
						movement.RemoveStopMovement(this);
					}
				}
			}
		}
		// Only the owner updates the hints, with bit 0 for deploy/cut and bit 1 for boost.
		if (IsOwner())
		{
			SetInputHintVisible_UseParachute(GetCustomBit(0));
			SetInputHintVisible_Boost(IsChuteOut());
		}
	}

	private void SetInputHintVisible_UseParachute(bool bVisible)
	{
		if (playerController != null && playerController.IsLocal())
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint != null)
			{
				if (bVisible)
				{
					// With the chute out, the same action offers cutting it; otherwise it offers
					// deploying.
					if (IsChuteOut())
					{
						playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), cutParachuteText.GetLocalizedString(), OnInputAction);
					}
					else
					{
						playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), deployParachuteText.GetLocalizedString(), OnInputAction);
					}
				}
				else
				{
					playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
				}
			}
		}
	}

	private void SetInputHintVisible_Boost(bool bVisible)
	{
		if (playerController != null && playerController.IsLocal())
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint != null)
			{
				if (bVisible)
				{
					// Label only, with no callback; the sprint button is read in OnSimulateInput.
					playerControllerInputHint.AddHint(this, "Sprint", boostText.GetLocalizedString(), null);
				}
				else
				{
					playerControllerInputHint.RemoveHint(this, "Sprint");
				}
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		SetInputHintVisible_UseParachute(bVisible: false);
		SetInputHintVisible_Boost(bVisible: false);
		if (loopInstance.isValid())
		{
			loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			loopInstance.release();
		}
	}

	private void OnInputAction(InputHintData hintData, Rewired.Player player)
	{
		if (player.GetButtonDown(GetInputHintActionID()))
		{
			// Toggles bit 1; the animator and movement react in OnCustomMaskUpdated.
			SetChuteOut(!IsChuteOut());
		}
	}

	private void SetTrailRenderersEmitting(bool bEmitting)
	{
		if (trailRenderers == null)
		{
			return;
		}
		for (int i = 0; i < trailRenderers.Length; i++)
		{
			if (trailRenderers[i])
			{
				trailRenderers[i].emitting = bEmitting;
			}
		}
	}

	public void SetChuteOut(bool bChuteOut)
	{
		SetCustomBit(1, bChuteOut);
	}

	private bool IsChuteOut()
	{
		return GetCustomBit(1);
	}

	public bool IsFalling()
	{
		// True once 0.5 s have passed without the vertical velocity rising above -0.5.
		return Time.time - timeSinceFalling > 0.5f;
	}
}
