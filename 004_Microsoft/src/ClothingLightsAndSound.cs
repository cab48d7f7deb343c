/*
 * Turns a clothing piece's lights on and off: custom bit 0 holds the on/off state, and each mask
 * update applies it by swapping the renderer's material and starting or stopping a looping FMOD
 * sound attached to the player body. The local owner gets an input hint whose callback flips the
 * bit. The hint text switches between "turn on" and "turn off" to match the bit. OnClothesReady
 * must find the PlayerBody before the sound can ever start.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingLightsAndSound : ClothingCustom
{
	[SerializeField]
	[EventRef]
	private string sound;

	[SerializeField]
	private Renderer lightRenderer;

	[SerializeField]
	private Material defaultMaterial;

	[SerializeField]
	private Material litMaterial;

	[SerializeField]
	private string displayText = "Jumper Lights";

	[SerializeField]
	private LocalizedString displayTextLocalized_TurnOn;

	[SerializeField]
	private LocalizedString displayTextLocalized_TurnOff;

	private InputHintAction inputAction;

	/// <summary>
	/// FMOD handle for the loop; isValid() is what tells whether a loop is running, so the handle
	/// is cleared after each release.
	/// </summary>
	private EventInstance soundInstance;

	private PlayerBody playerBody;

	public ClothingLightsAndSound()
	{
		// The delegate is built once, so every AddHint call gets the same InputHintAction
		// instance.
		inputAction = OnLightToggle;
	}

	private void OnDisable()
	{
		// Stops the loop at once, with no fade-out, when the component is disabled.
		if (soundInstance.isValid())
		{
			soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			soundInstance.release();
		}
	}

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// Asks for the hint on every update, so its text is picked again from custom bit 0 each
		// time.
		SetInputHintVisible(bVisible: true);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// Visuals follow the mask, not the toggle call, so the renderer and sound change only when
		// the mask update arrives.
		SetLightsOn_Internal(IsLightsOn());
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		// Without a PlayerBody, SetLightsOn_Internal swaps materials but never creates the sound.
		playerBody = characterCustomize.gameObject.GetComponentInChildren<PlayerBody>();
		SetLightsOn(bLights: false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);
		SetInputHintVisible(bVisible: false);
		SetLightsOn(bLights: false);
	}

	private void OnLightToggle(InputHintData hintData, Rewired.Player player)
	{
		if (player.GetButtonDown(GetInputHintActionID()))
		{
			bool bLights = IsLightsOn();
			// Flips the stored bit, then re-adds the hint so its text is chosen from the bit
			// again.
			SetLightsOn(!bLights);
			SetInputHintVisible(bVisible: true);
		}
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
					if (GetCustomBit(0))
					{
						playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOff.GetLocalizedString(), inputAction, 6, false);
					}
					else
					{
						playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOn.GetLocalizedString(), inputAction, 6, false);
					}
				}
				else
				{
					playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
				}
			}
		}
	}

	/// <summary>
	/// Only writes bit 0; the renderer and sound are changed later, from OnCustomMaskUpdated.
	/// </summary>
	private void SetLightsOn(bool bLights)
	{
		SetCustomBit(0, bLights);
	}

	private void SetLightsOn_Internal(bool bLights)
	{
		if (bLights)
		{
			if (lightRenderer)
			{
				lightRenderer.sharedMaterial = litMaterial;
			}
			// Creates a new instance only when none is live, an event path is set and a body was
			// found, so repeated "on" updates never stack loops.
			if (!soundInstance.isValid() && !string.IsNullOrEmpty(sound) && playerBody)
			{
				soundInstance = FMODUnity.RuntimeManager.CreateInstance(sound);
				FMODUnity.RuntimeManager.AttachInstanceToGameObject(soundInstance, playerBody.transform);
				soundInstance.start();
			}
		}
		else
		{
			if (lightRenderer)
			{
				lightRenderer.sharedMaterial = defaultMaterial;
			}
			if (soundInstance.isValid())
			{
				// Fades out, releases and clears the handle so the next "on" creates a fresh
				// instance.
				soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				soundInstance.release();
				soundInstance.clearHandle();
			}
		}
	}

	private bool IsLightsOn()
	{
		return GetCustomBit(0);
	}
}
