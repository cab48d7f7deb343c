/*
 * Turns a set of particles and GameObjects on and off through custom bit 0. The local owner always
 * has a hint whose text follows the bit, and pressing the button flips the bit. Each mask update
 * applies the bit by playing or stopping every particle and setting every showWhenOn object active
 * to match. The bit is forced off both when the clothes become ready and when they are destroyed.
 */
using UnityEngine;
using UnityEngine.Localization;

public class ClothingToggleParticle : ClothingCustom
{
    [SerializeField] BaseParticle[] particles;
    [SerializeField] GameObject[] showWhenOn;
    [SerializeField] private LocalizedString displayText_TurnOn;
    [SerializeField] private LocalizedString displayText_TurnOff;

    private InputHintAction inputAction;

    public ClothingToggleParticle() : base ()
    {
        // The delegate is made once, so each AddHint call receives the same instance.
        inputAction = OnToggle;
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // The hint is shown on every update, regardless of bInputEnabled, bInEnteredAction or
        // IsAllowedCustom.
        SetInputHintVisible(true);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        SetOn_Internal(IsOn());
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        SetOn(false);
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetInputHintVisible(false);
        SetOn(false);
    }

    private void OnToggle(InputHintData hintData, Rewired.Player player)
    {
        bool bPressed = player.GetButtonDown(GetInputHintActionID());
        if(bPressed)
        {
            bool curOn = IsOn();
            SetOn(!curOn);
            // Re-adding the hint refreshes its turn-on or turn-off text after the toggle.
            SetInputHintVisible(true);
        }
    }

    private void SetInputHintVisible(bool bVisible)
    {
        if(playerController && playerController.IsLocal())
        {
            PlayerControllerInputHint hints = playerController.GetPlayerControllerInputHint();
            if(hints)
            {
                if(bVisible)
                {
                if(GetCustomBit(0)) // is on
                    {
                        hints.AddHint(this, GetInputHintActionIDStr(), displayText_TurnOff.GetLocalizedString(), inputAction, 6);
                    }
                    else // is off
                    {
                        hints.AddHint(this, GetInputHintActionIDStr(), displayText_TurnOn.GetLocalizedString(), inputAction, 6);
                    }
                }
                else
                {
                    hints.RemoveHint(this, GetInputHintActionIDStr());
                }
            }
        }
    }

    private void SetOn(bool bOn)
    {
        SetCustomBit(0, bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        // Unassigned array entries are skipped in both branches.
        if(bOn)
        {
            foreach(BaseParticle p in particles)
            {
                if(p)
                {
                    p.Play();
                }
            }
        }
        else
        {
            foreach(BaseParticle p in particles)
            {
                if(p)
                {
                    p.Stop();
                }
            }
        }
        // showWhenOn objects mirror the bit: active when it is on, inactive when it is off.
        foreach(GameObject go in showWhenOn)
        {
            if(go)
            {
                go.SetActive(bOn);
            }
        }
    }

    private bool IsOn()
    {
        return GetCustomBit(0);
    }
}
