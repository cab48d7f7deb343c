/*
 * Drives an animator parameter from the wearer's hint button, synced through custom bit 0. In
 * toggle mode each press flips the bit, and OnCustomMaskUpdated mirrors it into a bool parameter.
 * Otherwise a press sets the bit, the update fires a trigger, and DelayReset_NonToggle clears the
 * bit once the current state has finished. The hint label follows the toggle state, and the hint
 * is hidden while a one-shot animation plays.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;

// NOTE: If simple animation detection is not enough, make animator as HawkNetworkAnimator and trigger manually
public class ClothingAnimation : ClothingCustom
{
	[SerializeField] private Animator animator;
	[SerializeField] private bool bToggle;
	[SerializeField, Tooltip("If this is a toggle then you should use bool otherwise use trigger")]
	private string animationVarName;
	[SerializeField] private LocalizedString toggleLocalized_TurnOn;
	[SerializeField] private LocalizedString toggleLocalized_TurnOff;
	[SerializeField] private LocalizedString triggerLocalized;
	/// <summary>
	/// The delegate is created once in the constructor, so every AddHint call is given the same
	/// instance.
	/// </summary>
	private InputHintAction inputAction;

	public ClothingAnimation()
	{
		inputAction = OnToggle;
	}

	protected override void Awake()
	{
		base.Awake();
	}

	#region Clothing

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		if (bToggle)
		{
			if (animator)
			{
				// The bool mirrors bit 0 on every mask update, so repeated updates leave the same
				// state.
				animator.SetBool(animationVarName, GetCustomBit(0));
			}
		}
		else
		{
			// The trigger fires on any mask update that arrives with bit 0 set.
			if (GetCustomBit(0))
			{
				if (animator)
				{
					animator.SetTrigger(animationVarName);
				}
			}
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		// A new wearer starts with the bit cleared.
		SetCustomBit(0, false);

		SetInputHintVisible(true);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		SetCustomBit(0, false);

		SetInputHintVisible(false);
	}

	#endregion

	private void OnToggle(InputHintData hintData, Rewired.Player player)
	{
		if (player.GetButtonDown(GetInputHintActionID()))
		{
			if (bToggle)
			{
				SetCustomBit(0, !GetCustomBit(0));
				// Called again so the label is recomputed from the flipped bit.
				SetInputHintVisible(true);
			}
			else
			{
				// Presses are ignored while a one-shot animation is still pending.
				if (!GetCustomBit(0))
				{
					SetInputHintVisible(false);
					SetCustomBit(0, true);
					StartCoroutine(DelayReset_NonToggle());
				}
			}
		}
	}

	private IEnumerator DelayReset_NonToggle()
	{
		// One frame is skipped to give the animator a frame to react to the trigger. A
		// normalizedTime above 1 means the current state has completed one run.
		yield return null;

		yield return new WaitUntil(() =>
		{
			return animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1f;
		});

		SetCustomBit(0, false);

		SetInputHintVisible(true);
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
			if (bToggle)
			{
				// The label names what a press would do: the turn-off text while bit 0 is set.
				string localized = GetCustomBit(0) ? toggleLocalized_TurnOff.GetLocalizedString() : toggleLocalized_TurnOn.GetLocalizedString();
				playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), localized, inputAction, 6, false);
			}
			else
			{
				playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), triggerLocalized.GetLocalizedString(), inputAction, 6, false);
			}
		}
		else
		{
			playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
		}
	}
}
