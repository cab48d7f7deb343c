/*
 * Plays a set of particles once, on demand. The input hint callback sets custom bit 0. When the
 * mask update sees the bit and the object is active, it hides the listed renderers and starts
 * AwaitParticles. That coroutine plays every particle, waits for the longest one plus 0.1 s, and
 * then the server clears the bit, which shows the renderers again. The hint is offered only while
 * no effect is running.
 */
using System.Collections;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingOneshotParticle : ClothingCustom
{
	[SerializeField]
	private BaseParticle[] particles;

	[SerializeField]
	private Renderer[] hideWhenNotReady;

	[SerializeField]
	private LocalizedString displayTextLocalized;

	private EventInstance onIdleInstance;

	private bool bOn;

	/// <summary>
	/// Non-null while AwaitParticles is running; ClothingUpdate hides the hint during that time.
	/// </summary>
	private Coroutine coroutine;

	protected override void Awake()
	{
		base.Awake();
	}

	private void OnDisable()
	{
		SetInputHintVisible(bVisible: false);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (onIdleInstance.isValid())
		{
			onIdleInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			onIdleInstance.release();
		}
		SetInputHintVisible(bVisible: false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// The hint is shown only when the player is not in an entered action with input on, no
		// effect is running, and bit 0 is off.
		if (bInputEnabled && bInEnteredAction || coroutine != null || GetCustomBit(0))
		{
			SetInputHintVisible(bVisible: false);
		}
		else
		{
			SetInputHintVisible(bVisible: true);
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		coroutine = null;
		HideWhenNotReadyRenderer(bHide: false);
		// The server clears any bit still set when the piece becomes ready, so it does not start
		// mid-effect.
		if (IsServer() && GetCustomBit(0))
		{
			SetCustomBit(0, bOn: false);
		}
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);
		SetInputHintVisible(bVisible: false);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		if (GetCustomBit(0))
		{
			// StartCoroutine needs an active object, so an inactive piece neither starts the
			// effect nor hides its renderers.
			if (gameObject.activeInHierarchy)
			{
				coroutine = StartCoroutine(AwaitParticles());
				HideWhenNotReadyRenderer(bHide: true);
			}
		}
		else
		{
			HideWhenNotReadyRenderer(bHide: false);
		}
	}

	private void HideWhenNotReadyRenderer(bool bHide)
	{
		for (int i = 0; i < hideWhenNotReady.Length; i++)
		{
			if (hideWhenNotReady[i])
			{
				hideWhenNotReady[i].enabled = !bHide;
			}
		}
	}

	private IEnumerator AwaitParticles()
	{
		float duration = 0f;
		for (int i = 0; i < particles.Length; i++)
		{
			if (particles[i])
			{
				float longestDuration = particles[i].GetLongestDuration();
				// Null entries are skipped. For durations 0.5, 2.0 and 1.2, the wait is 2.0 + 0.1
				// = 2.1 s.
				if (longestDuration >= duration)
				{
					duration = longestDuration;
				}
				particles[i].Play();
			}
		}
		yield return new WaitForSeconds(duration + 0.1f);
		// Only the server clears the bit; on other instances the coroutine just ends.
		if (IsServer())
		{
			SetCustomBit(0, bOn: false);
		}
		coroutine = null;
	}

	private void SetInputHintVisible(bool bVisible)
	{
		if (playerController != null && playerController.IsLocal())
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint != null)
			{
				if (bVisible)
				{
					playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized.GetLocalizedString(), OnAction);
				}
				else
				{
					playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
				}
			}
		}
	}

	private void OnAction(InputHintData hintData, Rewired.Player player)
	{
		// A press only sets the bit; clearing is left to AwaitParticles.
		if (player.GetButtonDown(GetInputHintActionID()))
		{
			SetCustomBit(0, bOn: true);
		}
	}

	public bool IsPlayingParticle()
	{
		for (int i = 0; i < particles.Length; i++)
		{
			if (particles[i].IsPlaying())
			{
				return true;
			}
		}
		return false;
	}
}
