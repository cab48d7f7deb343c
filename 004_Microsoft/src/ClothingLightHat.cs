/*
 * Runs a miner's hat light toggled through an input hint. Custom bit 0 is the light state: the
 * owner flips it from the hint action, and every copy applies it in OnCustomMaskUpdated by
 * switching the light, material, particles and sounds. Entering an action forces the light off,
 * and the hint is shown only while input is enabled.
 */
using Rewired;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using UnityEngine.Localization;

public class ClothingLightHat : ClothingCustom
{
    [SerializeField]
    private string displayText = "Miner Hat";

    [SerializeField]
    private Light light;
    [SerializeField]
    private MeshRenderer lightRenderer;
    [SerializeField]
    private Material litMaterial;
    [SerializeField]
    private BaseParticle particle;
    [SerializeField]
    [FMODUnity.EventRef]
    private string switchSoundOn = "event:/Objects/Mine/Objects_MiningHat_SwitchOn";
    [SerializeField]
    [FMODUnity.EventRef]
    private string switchSoundOff = "event:/Objects/Mine/Objects_MiningHat_SwitchOff";
    [SerializeField]
    [FMODUnity.EventRef]
    private string switchSoundOnIdle;

    [SerializeField]
    private LocalizedString displayTextLocalized_TurnOn;
    [SerializeField]
    private LocalizedString displayTextLocalized_TurnOff;

    private Material lightDefaultMaterial;

    private EventInstance onIdleInstance;

    private bool bOn = false;

    protected override void Awake()
    {
        base.Awake();

        if (lightRenderer)
        {
            // Saved so turning the light off restores the original look.
            lightDefaultMaterial = lightRenderer.sharedMaterial;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (onIdleInstance.isValid())
        {
            onIdleInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            onIdleInstance.release();
        }
    }

    protected override void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        if (bInEnteredAction)
        {
            // Entering an action hides the hint and switches the light off.
            SetMinerHatEnabled(false);
        }
        else
        {
            if (bInputEnabled)
            {
                SetMinerHatEnabled(true);
            }
            else
            {
                // Input disabled only hides the hint; the light keeps its state.
                SetInputHintVisible(false);
            }
        }
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        // Runs before the base hook, clearing the bit and any hint before the subclass setup.
        SetMinerHatEnabled(false);

        base.OnClothesReady(clothingPiece, characterCustomize);
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetMinerHatEnabled(false);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        bool bOn = GetCustomBit(0);
        SetLightOn_Internal(bOn);
    }

    private void SetMinerHatEnabled(bool bEnabled)
    {
        SetInputHintVisible(bEnabled);

        if (bEnabled == false)
        {
            SetLightOn(false);
        }
    }

    private void SetLightOn(bool bLightOn)
    {
        SetCustomBit(0, bLightOn);
    }

    private bool IsLightOn()
    {
        return GetCustomBit(0);
    }

    private void SetLightOn_Internal(bool bOn)
    {
        // The cached bOn makes repeated mask updates with the same bit play no extra sounds.
        if (this.bOn == bOn)
        {
            return;
        }
        this.bOn = bOn;

        if (light)
        {
            light.gameObject.SetActive(bOn);

            if (bOn)
            {
                RuntimeManager.PlayOneShotAttached(switchSoundOn, light.gameObject);
            }
            else
            {
                RuntimeManager.PlayOneShotAttached(switchSoundOff, light.gameObject);
            }
        }

        if (lightRenderer)
        {
            lightRenderer.sharedMaterial = bOn ? litMaterial : lightDefaultMaterial;
        }

        if (bOn)
        {
            if (particle)
            {
                particle.Play();
            }

            if (onIdleInstance.isValid() == false)
            {
                // The idle loop is optional; with no event path set none is created.
                if (string.IsNullOrEmpty(switchSoundOnIdle) == false)
                {
                    onIdleInstance = RuntimeManager.CreateInstance(switchSoundOnIdle);
                    FMODUnity.RuntimeManager.AttachInstanceToGameObject(onIdleInstance, light.gameObject.transform, null);
                    onIdleInstance.start();
                }
            }
        }
        else
        {
            if (particle)
            {
                particle.Stop();
            }

            // Stopped with a fade and its handle cleared, so the next switch-on creates a new
            // loop.
            if (onIdleInstance.isValid() && string.IsNullOrEmpty(switchSoundOnIdle) == false)
            {
                onIdleInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                onIdleInstance.release();
                onIdleInstance.clearHandle();
            }
        }
    }

    private void SetInputHintVisible(bool bVisible)
    {
        if (playerController == null)
        {
            return;
        }

        if (!playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
        if (playerControllerInputHint == null)
        {
            return;
        }

        // Re-added every frame from ClothingUpdate, so the text follows the bit: "turn off" while
        // on, "turn on" while off.
        if (bVisible)
        {
            if (GetCustomBit(0))
            {
                playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOff.GetLocalizedString(), OnAction);
            }
            else
            {
                playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOn.GetLocalizedString(), OnAction);
            }
        }
        else
        {
            playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
        }
    }

    private void OnAction(InputHintData hintData, Player player)
    {
        // Acts on the press only, so holding the button toggles once.
        if (player.GetButtonDown(GetInputHintActionID()))
        {
            bool bOn = IsLightOn();
            SetLightOn(!bOn);
        }
    }
}
