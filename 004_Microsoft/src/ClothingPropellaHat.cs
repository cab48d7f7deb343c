/*
 * Switches a propeller hat on and off through custom bit 0 and lifts the wearer while it spins.
 * The local player's hint shows turn-on or turn-off text based on the bit and flips the bit on
 * press. Each mask update pushes the bit to ClothingPropellaHatAnimation. After every movement
 * step, while the animation reports its copter state and the bit is on, the body's vertical
 * velocity is eased toward HEIGHT_SPEED. The movement handler is attached in OnClothesReady and
 * detached in OnClothesDestroy, and losing input or permission turns the hat off.
 */
using Rewired;
using Rewired.MouseCursorExtension;
using StylizedWater;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingPropellaHat : ClothingCustom
{
    /// <summary>
    /// This is passed both as the first argument and as the rate factor in OnPostMovement. With a
    /// fixedDeltaTime of 0.02, the second argument is 0.02 × 5 = 0.1.
    /// </summary>
    private const float HEIGHT_SPEED = 5f;

    [SerializeField] private LocalizedString displayTextLocalized_TurnOn;
    [SerializeField] private LocalizedString displayTextLocalized_TurnOff;

    private ClothingPropellaHatAnimation hatAnimation;
    private InputHintAction inputAction;

    public ClothingPropellaHat() : base()
    {
        // The delegate is made once, so every AddHint call passes the same instance instead of a
        // new one per frame.
        inputAction = OnPropellaToggle;
    }

    protected override void Awake()
    {
        base.Awake();
        hatAnimation = GetComponentInChildren<ClothingPropellaHatAnimation>();
    }

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // Disabled input, an entered action or withdrawn permission forces the hat off, so it
        // cannot keep lifting the wearer in those states.
        if(bInputEnabled == false || bInEnteredAction == true || IsAllowedCustom() == false)
        {
            if(IsPropellaHatOn())
            {
                SetPropellaHatOn(false);
            }
            SetInputHintVisible(false);
            return;
        }
           // The hint is re-added on every update, so its text tracks the current bit.
           SetInputHintVisible(true);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        // The animation changes only here, driven by the mask, so each copy that gets the mask
        // update shows the same propeller state.
        bool bOn = IsPropellaHatOn();
        SetPropellaHatOn_Internal(bOn);
    }

    private void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody)
    {
        if(IsAllowedCustom() == false)
        {
            return;
        }
        // Lift needs both the bit and the animation's copter state, which MakeFly sets. Each mask
        // update resets that copter state through SetPropellaOn.
        if(hatAnimation && hatAnimation.IsInCopterState() && IsPropellaHatOn())
        {
            PlayerBody body = movement.GetPlayerBody();
            if(body)
            {
                body.SetRagdollVelocityLerpY(HEIGHT_SPEED, Time.fixedDeltaTime * HEIGHT_SPEED);
            }
        }
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        PlayerCharacterMovement pcm = characterCustomize.GetComponent<PlayerCharacterMovement>();
        if(pcm)
        {
            pcm.onPostMovement += OnPostMovement;
        }
        SetPropellaHatOn(false);
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        PlayerCharacterMovement pcm = characterCustomize.GetComponent<PlayerCharacterMovement>();
        if(pcm)
        {
            // This must mirror the += in OnClothesReady, or the handler would keep running on this
            // character's movement after the hat is removed.
            pcm.onPostMovement-= OnPostMovement;
        }
        SetInputHintVisible(false);
    }

    protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
    {
        base.OnClothingAllowedCustomChanged(bAllowedCustom);
        if(bAllowedCustom == false)
        {
            SetPropellaHatOn(false);
        }
    }

    private void SetPropellaHatOn(bool bOn)
    {
        SetCustomBit(0, bOn);
    }
    private void SetPropellaHatOn_Internal(bool bOn)
    {
        if(hatAnimation)
        {
            hatAnimation.SetPropellaOn(bOn);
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
                    if(IsPropellaHatOn())
                    {
                        hints.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOff.GetLocalizedString(), inputAction);

                    }
                    else // is off
                    {
                        hints.AddHint(this, GetInputHintActionIDStr(), displayTextLocalized_TurnOn.GetLocalizedString(), inputAction);
                    }
                }
                else
                {
                    hints.RemoveHint(this, GetInputHintActionIDStr());
                }
            }
        }
    }

    private void OnPropellaToggle(InputHintData hintData, Player player)
    {
        bool bPressed = player.GetButtonDown(GetInputHintActionID());
        bool bCurrentOn = GetCustomBit(0);
        // bNewOn differs from the current bit only on the press frame, and the bit is written only
        // then.
        bool bNewOn = bCurrentOn;
        if(bPressed)
        {
            bNewOn = !bNewOn;
        }
        if(bCurrentOn != bNewOn)
        {
            SetPropellaHatOn(bNewOn);
        }
    }
    private bool IsPropellaHatOn()
    {
        return GetCustomBit(0);
    }
}
