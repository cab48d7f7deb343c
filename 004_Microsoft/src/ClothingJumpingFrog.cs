/*
 * Makes a frog costume launch its wearer on request. The owner sees an input hint; pressing it
 * sets custom bit 0, and each copy starts the jump animation once when the bit turns on. Animation
 * events then run the launch on the server, which waits until the wearer is grounded and sets
 * every ragdoll part's velocity to a forward-up vector. The animation's end event lets the owner
 * clear the bit again.
 */
using HawkNetworking;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public class ClothingJumpingFrog : ClothingCustom
{
    [SerializeField]
    private Vector3 force = new Vector3(default, 2, 1);
    [SerializeField]
    private float forcePow = 15.0f;
    [SerializeField]
    private LocalizedString leapFrogText;
    [SerializeField]
    private Animator animator;

    private bool bAnimating = false;
    private bool bJumpActivated = false;
    private Coroutine jumpCoroutine;
    RagdollController ragdollController;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        SetInputHintVisible(false);
    }

    private void OnDisable()
    {
        SetInputHintVisible(false);
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        ragdollController = characterCustomize.GetComponent<RagdollController>();
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetCustomBit(0, false);
        SetInputHintVisible(false);
    }

    protected override void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // The hint shows only when customs are allowed, no jump is running, input is enabled, no
        // action is entered and bit 1 is clear.
        bool bCanShowHint = IsAllowedCustom() && !IsJumpingFrogInProgress();
        bCanShowHint &= bInputEnabled;
        bCanShowHint &= !bInEnteredAction;
        bCanShowHint &= !GetCustomBit(1);

        if (ragdollController)
        {
            // With a ragdoll controller present, the hint is also hidden whenever IsActiveRagdoll
            // is false.
            if (ragdollController.IsActiveRagdoll() == false)
            {
                bCanShowHint = false;
            }
        }

        SetInputHintVisible(bCanShowHint);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        if (GetCustomBit(0))
        {
            // bJumpActivated makes the trigger fire once per rising edge of bit 0 and is cleared
            // when the bit drops.
            if (!bJumpActivated)
            {
                bJumpActivated = true;

                if (animator)
                {
                    bAnimating = true;
                    animator.SetTrigger("tJump");
                }
            }
        }
        else
        {
            bJumpActivated = false;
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

        if (bVisible)
        {
            // The hint is keyed by this component and the action name, which RemoveHint uses to
            // find it.
            playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), leapFrogText.GetLocalizedString(), OnAction);
        }
        else
        {
            playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
        }
    }

    private void OnAction(InputHintData hintData, Player player)
    {
        if (player.GetButtonDown(GetInputHintActionID()))
        {
            SetCustomBit(0, true);
        }
    }

    /// <summary>
    /// Ends the animation; only the owner clears bit 0, which lets the hint show again.
    /// </summary>
    internal void AnimationEvent_Finished()
    {
        bAnimating = false;

        // Reset the custom bit here
        if (IsOwner())
        {
            SetCustomBit(0, false);
        }
    }

    internal void AnimationEvent_StartJump()
    {
        if (clothingPiece == null)
        {
            return;
        }

        // Forces are applied only on the server.
        if (IsServer() == false)
        {
            return;
        }

        if (jumpCoroutine != null)
        {
            StopCoroutine(jumpCoroutine);
        }

        jumpCoroutine = StartCoroutine(JumpingCoroutine());
    }

    internal void AnimationEvent_StopJump()
    {
        if (jumpCoroutine != null)
        {
            StopCoroutine(jumpCoroutine);
        }
    }

    /// <summary>
    /// Waits frame by frame until the body, a grounded movement component and the ragdoll part list
    /// are all present, then launches once and ends.
    /// </summary>
    private IEnumerator JumpingCoroutine()
    {
        PlayerBody playerBody = null;
        List<RagdollPart> ragdollParts = null;

        while (true)
        {
            yield return null;

            if (clothingPiece == null)
            {
                continue;
            }

            CharacterCustomize characterCustomize = clothingPiece.GetCharacterCustomize();
            if (characterCustomize == null)
            {
                continue;
            }

            playerBody = characterCustomize.GetComponentInChildren<PlayerBody>();
            if (playerBody == null)
            {
                continue;
            }

            PlayerCharacterMovement playerCharacterMovement = characterCustomize.GetComponentInChildren<PlayerCharacterMovement>();
            if (playerCharacterMovement == null)
            {
                continue;
            }

            if (playerCharacterMovement.IsGrounded() == false)
            {
                continue;
            }

            ragdollParts = playerBody.GetRagdollParts();
            if (ragdollParts != null)
            {
                break; // ready to go
            }
        }

        Vector3 bodyForce = force * forcePow;
        // TransformVector turns the body-space force into world space, including the body's
        // rotation and scale.
        bodyForce = playerBody.transform.TransformVector(bodyForce);

        foreach (RagdollPart ragdollPart in ragdollParts)
        {
            Rigidbody rigidbody = ragdollPart.GetRigidbody();
            if (rigidbody)
            {
                // VelocityChange ignores mass, so subtracting the current velocity sets it to
                // bodyForce: a part moving at (0, -1, 3) gets (0, 31, 12) added.
                rigidbody.AddForce(bodyForce - rigidbody.velocity, ForceMode.VelocityChange);
            }
        }
     }

    private bool IsJumpingFrogInProgress()
    {
        return bAnimating || GetCustomBit(0) || bJumpActivated;
    }
}
