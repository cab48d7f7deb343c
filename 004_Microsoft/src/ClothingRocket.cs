/*
 * Gives the wearer a one-shot rocket boost, offered only while requiredClothing is also worn.
 * Custom bit 0 marks the rocket as active and bit 1 marks it as spent and cooling down; during
 * cooldown the attached clothing is hidden and the explosion effect plays once. Pressing the hint
 * sets bit 0, and each mask update then runs the thrusters on every copy while the server restarts
 * SimulateRocket. SimulateRocket waits out the build-up, schedules a ragdoll, pushes the hips
 * upward for activeSeconds, clears bit 0 and holds bit 1 for the rest of the cooldown. A
 * clothes-changed subscription keeps bHasRequiredClothing current between OnClothesReady and
 * OnClothesDestroy or OnDisable.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class ClothingRocket : ClothingCustom
{
    [SerializeField] private LocalizedString tryRocketText;

    [SerializeField] private float activeSeconds = 2f;
    /// <summary>
    /// The cooldown is measured from the button press. The part left after build-up and thrust is
    /// waited out in SimulateRocket, and that wait is at least 1 second.
    /// </summary>
    [SerializeField] private float cooldownSeconds = 10f;
    [SerializeField] private float buildUpSeconds = 1f;
    [SerializeField] private float force = 7f;
    [SerializeField] private float ragdollAfterSeconds = 0.3f;

    [SerializeField] private BaseParticle[] mainThrusters;
    [SerializeField] private AssetReference[] requiredClothing;
    [SerializeField] private BaseParticle explodeFX;

    private Coroutine rocketCoroutine;
    private Coroutine ragdollCoroutine;
    private bool bHasRequiredClothing;
    /// <summary>
    /// This makes the explosion play once per cooldown, even though mask updates can repeat while
    /// bit 1 stays set.
    /// </summary>
    private bool bPlayedExplosion;

    private void OnDisable()
    {
        SetInputHintVisible(false);
        if(clothingPiece && clothingPiece.GetCharacterCustomize())
        {
            clothingPiece.GetCharacterCustomize().onClothesChanged -= OnClothesChanged;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        SetInputHintVisible(false);
    }

    protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
    {
        base.OnClothingAllowedCustomChanged(bAllowedCustom);
        if(!bAllowedCustom)
        {
            SetCustomBit(0, false);
            if(rocketCoroutine != null)
            {
                StopCoroutine(rocketCoroutine);
                // The stopped run can no longer end its cooldown, so bit 1 is cleared here.
                SetCustomBit(1, false);
            }
            if(ragdollCoroutine != null)
            {
                // Stopping the pending ragdoll keeps a withdrawn rocket from still knocking the
                // wearer over.
                StopCoroutine(ragdollCoroutine);
            }
        }
    }

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // must have the clothes to show the option.
        // must not already been activated
        // must not gotten used, there is a total cooldown after activating
        bool bVisible = (bHasRequiredClothing && IsAllowedCustom() && !IsRocketActive()) && bInputEnabled && !bInEnteredAction && !GetCustomBit(1);
        SetInputHintVisible(bVisible);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        // A mask update cannot start the rocket while customising is not allowed.
        if(!IsAllowedCustom())
        {
            SetCustomBit(0, false);
        }
        // All attached clothing is hidden while bit 1 (cooldown) is set and shown again when it
        // clears.
        SetLocalClothingVisible(!GetCustomBit(1));
        if (GetCustomBit(1))
        {
            if (!bPlayedExplosion)
            {
                if (explodeFX)
                {
                    explodeFX.Play();
                }
                bPlayedExplosion = true;
            }
        }
        else
        {
            bPlayedExplosion = false;
        }
        if(IsRocketActive())
        {
            for(int i = 0; i < mainThrusters.Length; ++i)
            {
                mainThrusters[i].Play();
            }
            if(IsServer())
            {
                // A repeated activation restarts the whole sequence instead of running two in
                // parallel.
                if(rocketCoroutine != null)
                {
                    StopCoroutine(rocketCoroutine);
                }
                if(ragdollCoroutine != null)
                {
                    StopCoroutine(ragdollCoroutine);
                }
                // Unity cannot start a coroutine on an inactive GameObject, so the simulation is
                // skipped in that case.
                if(gameObject.activeInHierarchy)
                {
                    rocketCoroutine = StartCoroutine(SimulateRocket());
                }
            }
        }
        else
        {
            for(int i = 0; i < mainThrusters.Length; ++i)
            {
                mainThrusters[i].Stop();
            }
        }
    }

    private IEnumerator SimulateRocket()
    {
        // One yield object is reused for every physics step of the thrust loop.
        WaitForFixedUpdate waitFixed = new WaitForFixedUpdate();

        yield return new WaitForSeconds(buildUpSeconds);
        bool bSuccess = false;
        CharacterCustomize customize = clothingPiece.GetCharacterCustomize();
        if(customize)
        {
            PlayerCharacter pc = customize.GetComponent<PlayerCharacter>();
            if(pc)
            {
                PlayerCharacterMovement movement = pc.GetPlayerCharacterMovement();
                RagdollController ragdollController = pc.GetRagdollController();
                // The ragdoll runs alongside the thrust. With the defaults it fires 0.3 s into the
                // 2 s burn, which is 1.3 s after activation.
                ragdollCoroutine = StartCoroutine(RagdollAfter(ragdollAfterSeconds, ragdollController));
                if (movement)
                {
                    bSuccess = true;
                    float startTime = Time.time;
                    // Time is checked before each wait, so one step may still push just after
                    // activeSeconds has passed.
                    while (Time.time - startTime <= activeSeconds)
                    {
                        yield return waitFixed;
                        // The push follows the hip's current up axis, so a tilted body is driven
                        // along that tilt.
                        movement.AddForceToBody(movement.GetHipRigidbody().transform.up * force * movement.GetHipRigidbody().mass, ForceMode.Acceleration);
                    }
                }
            }
        }
        // This line is reached on every path, so bit 0 is cleared even when no character or
        // movement was found. Only a run that actually thrust starts the cooldown.
        SetRocketActive(false);
        if(bSuccess)
        {
            SetCustomBit(1, true);
            // With the defaults the wait is 10 − 2 − 1 = 7 s. With the default build-up and
            // thrust, a cooldown of 4 s or less still waits 1 s.
            float secondsLeft = Mathf.Max(cooldownSeconds - activeSeconds - buildUpSeconds, 1f);
            yield return new WaitForSeconds(secondsLeft);
            SetCustomBit(1, false);
        }
    }

    private IEnumerator RagdollAfter(float seconds, RagdollController ragdollController)
    {
        yield return new WaitForSeconds(seconds);
        if(ragdollController)
        {
            ragdollController.Ragdoll();
        }
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetInputHintVisible(false);
        for(int i = 0; i < mainThrusters.Length; ++i)
        {
            mainThrusters[i].Stop();
        }
        characterCustomize.onClothesChanged -= OnClothesChanged;
    }
    
    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        SetInputHintVisible(false);
        SetRocketActive(false);
        // This clears any cooldown left over from before, so the clothing starts visible and
        // usable.
        SetCustomBit(1, false);
        characterCustomize.onClothesChanged += OnClothesChanged;
        // Evaluating once now makes the flag match the current outfit before any change event
        // arrives.
        OnClothesChanged(characterCustomize);
    }

    private void OnClothesChanged(CharacterCustomize customize)
    {
        bHasRequiredClothing = HasRequiredClothing();
    }

    private void SetInputHintVisible(bool bVisible)
    {
        if(playerController && playerController.IsLocal())
        {
            PlayerControllerInputHint inputHints = playerController.GetPlayerControllerInputHint();
            if(inputHints)
            {
                if(bVisible)
                {
                    inputHints.AddHint(this, GetInputHintActionIDStr(), tryRocketText.GetLocalizedString(), OnAction);
                }
                else
                {
                    inputHints.RemoveHint(this, GetInputHintActionIDStr());
                }
            }
        }
    }

    private void OnAction(InputHintData hintData, Rewired.Player player)
    {
        if(player.GetButtonDown(GetInputHintActionID()))
        {
            if(IsAllowedCustom())
            {
                SetRocketActive(true);
            }
        }
    }

    private bool HasRequiredClothing()
    {
        // With no clothing piece or no customize component the check passes, so the requirement
        // only applies once a character is known.
        return !clothingPiece || !clothingPiece.GetCharacterCustomize() || clothingPiece.GetCharacterCustomize().IsWearing(requiredClothing);
    }

    private void SetRocketActive(bool bActive)
    {
        SetCustomBit(0, bActive);
        if(bActive) // if turning on, always unset bit1
        {
            SetCustomBit(1, false);
        }
    }

    /// <summary>
    /// Shows or hides every item that GetAttachedClothing returns.
    /// </summary>
    private void SetLocalClothingVisible(bool bClothingVisible)
    {
        if(clothingPiece)
        {
            CharacterCustomize c = clothingPiece.GetCharacterCustomize();
            if(c)
            {
                var attachedClothing = c.GetAttachedClothing();
                if(bClothingVisible)
                {
                    foreach(var item in attachedClothing)
                    {
                        item.Show();
                    }
                }
                else
                {
                    foreach(var item in attachedClothing)
                    {
                        item.Hide();
                    }
                }
            }
        }
    }

    private bool IsRocketActive()
    {
        return GetCustomBit(0);   
    }
}
