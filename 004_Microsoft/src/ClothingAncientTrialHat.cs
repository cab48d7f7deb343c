/*
 * Gives a hat an activation that lights its crystal, may fire a beam at a target, and then cools
 * down. The local wearer sees an input hint while the hat is ready, and pressing it sets custom
 * bit 0, which the server checks in OnServerValidateClothingCustomMask. When the mask update
 * arrives, HatActivation_Process runs. It ramps the glow up, lets the server pick the closest
 * facing interactor, draws the beam if an interactor was assigned, fades the glow and clears bit
 * 0. Readiness depends on the running coroutine handle, so a second activation cannot start while
 * one is in progress.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingAncientTrialHat : ClothingCustom
{
	/// <summary>
	/// Peak value written to the crystal shader property at the end of the build-up, and the start
	/// value of the cooldown fade.
	/// </summary>
	[SerializeField]
	private float crystalMaxEmissive = 5;

	/// <summary>
	/// Phase lengths in seconds; 2 + 1 + 2 adds up to TotalProcessTime.
	/// </summary>
	private const float BuildUpTime = 2f;
	private const float BeamTime = 1f;
	private const float CooldownTime = 2f;

	/// <summary>
	/// Window after timeSinceActivation during which IsHatReadyToActivate reports not ready.
	/// </summary>
	private const float TotalProcessTime = 5f;

	/// <summary>
	/// Property ID is cached once, so SetCrystalGlow does not look up the name string on every
	/// frame.
	/// </summary>
	private static int Shader_PropertyID_Emissive = Shader.PropertyToID("_EmmisiveDampener");

	[SerializeField] private Transform startBeamTransform;
	[SerializeField] private LineRenderer beamRenderer;

	[SerializeField] private LocalizedString activateHatText;

	#region Effects

	[Header("Effects")]
	[SerializeField] private BaseParticle buildUpParticle;
	[SerializeField] private BaseParticle beamParticle;
	[SerializeField] private BaseParticle failedBeamParticle;
	[SerializeField] private BaseParticle cooldownParticle;

	private float timeSinceActivation;

	#endregion

	/// <summary>
	/// The delegate is created once in Awake, so AddHint is given the same instance each time the
	/// hint is shown.
	/// </summary>
	private InputHintAction hintAction;

	/// <summary>
	/// Source of the beam target for the current activation. It is only set through SetInteractor,
	/// and it is cleared at the end of the process and when the clothes are destroyed.
	/// </summary>
	private AncientTrialHatInteractor interactor;

	/// <summary>
	/// Non-null while HatActivation_Process runs; IsHatReadyToActivate reads it to block
	/// overlapping activations.
	/// </summary>
	private Coroutine hatActivationProcessCoroutine;

	private Material crystalMaterial;

	protected override void Awake()
	{
		base.Awake();

		hintAction = OnHintAction;

		if (beamRenderer)
		{
			beamRenderer.enabled = false;
		}

		// To make sure crystal values are not being changed unintentionally for all characters, clone it
		SkinnedMeshRenderer skinnedMeshRenderer = clothingPiece.GetSkinnedMeshRenderer();
		if (skinnedMeshRenderer)
		{
			Material[] sharedMaterials = skinnedMeshRenderer.sharedMaterials;
			// Slot 1 must exist, so the renderer needs at least two shared materials. The edited
			// array is assigned back because sharedMaterials returns a copy of the array.
			sharedMaterials[1] = new Material(sharedMaterials[1]);
			crystalMaterial = sharedMaterials[1];
			skinnedMeshRenderer.sharedMaterials = sharedMaterials;
		}

		// The crystal starts dark so a fresh hat shows no glow.
		SetCrystalGlow(0f);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		SetInputHintVisible(false);
	}

	private void OnDisable()
	{
		SetInputHintVisible(false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// The hint is hidden when input is off, another action is active, the hat is not ready, or
		// bit 0 is already set.
		bool bHide = !bInputEnabled || bInEnteredAction;

		bHide |= !IsHatReadyToActivate();
		bHide |= IsHatActivated(GetCustomMask());

		SetInputHintVisible(!bHide);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// Starts the sequence only when bit 0 is set and no process is running. activeInHierarchy
		// is checked because Unity cannot start a coroutine on an inactive object.
		if (IsHatActivated(customMask) && IsHatReadyToActivate() && gameObject.activeInHierarchy)
		{
			hatActivationProcessCoroutine = StartCoroutine(HatActivation_Process());
		}
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		SetInputHintVisible(false);

		base.OnClothesDestroy(clothingPiece, characterCustomize);

		if (beamRenderer)
		{
			beamRenderer.enabled = false;
		}

		// Clearing the handle and bit 0 puts back the state that IsHatReadyToActivate and
		// ClothingUpdate read.
		hatActivationProcessCoroutine = null;

		interactor = null;

		SetHatActivated(false);

		SetCrystalGlow(0f);
	}

	protected override bool OnServerValidateClothingCustomMask(byte currentMask, byte newMask)
	{
		if (!base.OnServerValidateClothingCustomMask(currentMask, newMask))
		{
			return false;
		}

		// After the base check, this rejects only a change of bit 0 from off to on while the hat
		// is not ready; clearing or keeping the bit passes.
		if (!IsHatActivated(currentMask) && IsHatActivated(newMask) && !IsHatReadyToActivate())
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Lerps the glow from fromGlow to toGlow using elapsed Time.time. The loop writes one more
	/// value after percent passes 1, and Mathf.Lerp clamps it, so the last value is exactly toGlow.
	/// For example, with seconds 2 and a fade from 0 to 5, a frame at 1 s writes 2.5.
	/// </summary>
	private IEnumerator HatBuildUpGlow(float seconds, float fromGlow, float toGlow)
	{
		float startPassedTime = Time.time;
		float percent = 0f;
		while (percent <= 1f)
		{
			yield return null;

			percent = (Time.time - startPassedTime) / seconds;

			SetCrystalGlow(Mathf.Lerp(fromGlow, toGlow, percent));
		}
	}

	private IEnumerator HatActivation_Process()
	{
		if (!beamRenderer)
		{
			yield break;
		}

		// Play build up particle and glow up crystal
		if (buildUpParticle)
		{
			buildUpParticle.Play();
		}
		// The glow ramp runs as its own coroutine, in parallel with the waits below.
		StartCoroutine(HatBuildUpGlow(BuildUpTime, 0f, crystalMaxEmissive));

		// Wait till build up animation completes
		yield return new WaitForSeconds(BuildUpTime - 0.4f);

		// Only the server picks the interactor, 0.4 s before the beam phase. The local variable
		// shadows the field, which is only assigned through SetInteractor.
		if (IsServer())
		{
			AncientTrialHatInteractor interactor = AncientTrialHatInteractor.GetClosestFacingInteractor(startBeamTransform.position, startBeamTransform.forward, 200f);
			if (interactor)
			{
				interactor.ServerSetAsInteractor(clothingPiece.GetCharacterCustomize(), 0.6f);
			}
		}

		yield return new WaitForSeconds(0.4f);

		// Hat beam start
		if (this.interactor != null && this.interactor.GetHatBeamTarget())
		{
			if (beamParticle)
			{
				beamParticle.Play();
			}

			// The target is read once. The loop checks it every frame and hides the beam if the
			// target object is destroyed while beaming.
			Transform beamTarget = this.interactor.GetHatBeamTarget();
			float t = 0;
			float startBeamingTime = Time.time;

			// Point 0 follows the hat's start transform and point 1 follows the target; both are
			// updated every frame so the beam tracks movement.
			beamRenderer.positionCount = 2;

			while (t <= 1f)
			{
				yield return null;

				t = Time.time - startBeamingTime / BeamTime;
				beamRenderer.SetPosition(0, startBeamTransform.position);
				if (beamTarget)
				{
					beamRenderer.SetPosition(1, beamTarget.position);
					beamRenderer.enabled = true;
				}
				else
				{
					beamRenderer.enabled = false;
				}
			}

			beamRenderer.enabled = false;
		}
		else
		{
			if (failedBeamParticle)
			{
				failedBeamParticle.Play();
			}
			// A missed beam still waits BeamTime before the cooldown starts.
			yield return new WaitForSeconds(BeamTime);
		}

		// Hat beam end, cooldown
		if (cooldownParticle)
		{
			cooldownParticle.Play();
		}
		// The glow fades from the peak back to zero during the cooldown wait.
		StartCoroutine(HatBuildUpGlow(CooldownTime, crystalMaxEmissive, 0f));

		yield return new WaitForSeconds(CooldownTime);

		interactor = null;

		// The handle and bit 0 are cleared only after the cooldown, so the hat becomes ready again
		// only then.
		hatActivationProcessCoroutine = null;

		SetHatActivated(false);
	}

	private void SetInputHintVisible(bool bVisible)
	{
		// Hints are managed only for the locally controlled player.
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
			playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), activateHatText.GetLocalizedString(), hintAction, 0, false);
		}
		else
		{
			playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
		}
	}

	private void OnHintAction(InputHintData hintData, Rewired.Player player)
	{
		// Uses GetButton, so the bit is set while the button is held; repeated calls set the same
		// bit again.
		if (player.GetButton(GetInputHintActionID()))
		{
			SetHatActivated(true);
		}
	}

	private void SetCrystalGlow(float glow)
	{
		crystalMaterial.SetFloat(Shader_PropertyID_Emissive, glow);
	}

	private void SetHatActivated(bool bValue)
	{
		SetCustomBit(0, bValue);
	}

	private bool IsHatActivated(byte customMask)
	{
		// Bit 0 of the custom mask is the activation flag written by SetHatActivated.
		return (customMask & 1) != 0;
	}

	private bool IsHatReadyToActivate()
	{
		// Ready only when at least TotalProcessTime has passed since timeSinceActivation and no
		// process coroutine is running.
		return !((Time.time - timeSinceActivation < TotalProcessTime) | hatActivationProcessCoroutine != null);
	}

	public void SetInteractor(AncientTrialHatInteractor interactor)
	{
		this.interactor = interactor;
	}
}
