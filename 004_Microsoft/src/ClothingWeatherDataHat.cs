/*
 * Runs a timed scan of a weather-research area through two custom bits: bit 0 means active and bit
 * 1 means scanning, and scanning counts only while active. Each mask update starts or stops the
 * scanning particle and sound and sets the animator bools on every copy. On the owner it also
 * shows the hint while active but not scanning, and runs ScanningUpdate while scanning with an
 * area set. After 3 seconds that coroutine calls CompleteLocally and clears both bits. SetIsActive
 * and SetHatArea are the public entry points, and removing the area cancels scanning.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using FMODUnity;
using FMOD.Studio;
using Steamworks;
using Stats;

public class ClothingWeatherDataHat : ClothingCustom
{
    [SerializeField] private LocalizedString activateHintText;
    [SerializeField] private Animator animator;
    [SerializeField] private BaseParticle scanningParticle;
    [SerializeField, EventRef] private string scanningSound;

    private WeatherResearchDataHatArea hatArea;
    private Coroutine scanningCoroutine;
    private EventInstance scanningInstance;
    
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if(scanningInstance.isValid())
        {
            scanningInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            scanningInstance.release();
        }
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        SetIsActive(false);
        SetIsScanning(false);
        scanningCoroutine = null;
    }
    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {

    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        SetInputHintVisible(false);
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        if(scanningParticle)
        {
            scanningParticle.Stop();
        }
        if(scanningInstance.isValid())
        {
            // ALLOWFADEOUT lets the sound fade. Clearing the handle makes isValid false, so the
            // next scan creates a new instance.
            scanningInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            scanningInstance.release();
            scanningInstance.clearHandle();
        }
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        bool bIsActive = IsActive();
        // Bit 1 alone does nothing; an inactive hat never scans.
        bool bScanning = IsScanning() && bIsActive;
        if(scanningParticle)
        {
            // The sound is started and stopped only inside this check, so without a
            // scanningParticle there is no scan sound either.
            if(bScanning)
            {
                scanningParticle.Play();
                // Only one instance exists at a time, and none is created when scanningSound is
                // empty.
                if(scanningInstance.isValid() == false && string.IsNullOrEmpty(scanningSound) == false)
                {
                    scanningInstance = RuntimeManager.CreateInstance(scanningSound);
                    RuntimeManager.AttachInstanceToGameObject(scanningInstance, scanningParticle.transform);
                    scanningInstance.start();
                }
            }
            else
            {
                scanningParticle.Stop();
                if(scanningInstance.isValid())
                {
                    scanningInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    scanningInstance.release();
                    scanningInstance.clearHandle();
                }
            }
        }

        if(animator)
        {
            animator.SetBool("bIsScanning", bScanning);
            animator.SetBool("bIsActive", bIsActive);
        }

        // Non-owner copies only update effects; the hint and the timer run on the owner.
        if(IsOwner())
        {
            SetInputHintVisible(bIsActive && !bScanning);
            if(bScanning && bIsActive && hatArea)
            {
                // Repeated mask updates while scanning keep the running timer instead of
                // restarting it.
                if(scanningCoroutine == null && gameObject.activeInHierarchy)
                {
                    scanningCoroutine = StartCoroutine(ScanningUpdate());
                }
            }
            else
            {
                // Clearing either bit or losing the area cancels the scan before CompleteLocally
                // runs.
                if(scanningCoroutine != null)
                {
                    StopCoroutine(scanningCoroutine);
                    scanningCoroutine = null;
                }
            }
        }
	}

    private IEnumerator ScanningUpdate()
    {
        yield return new WaitForSeconds(3f);
        if(hatArea)
        {
            hatArea.CompleteLocally();
        }
        // scanningCoroutine is left set here. It is reset when a later owner mask update finds
        // scanning off.
        SetIsScanning(false);
        SetIsActive(false);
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
                    hints.AddHint(this, GetInputHintActionIDStr(), activateHintText.GetLocalizedString(), OnHintAction);
                }
                else
                {
                    hints.RemoveHint(this, GetInputHintActionIDStr());
                }
            }
        }
    }

    private void OnHintAction(InputHintData hintData, Rewired.Player player)
    {
        // GetButton is true on every frame the button is held, not only on the press frame.
        if(player.GetButton(GetInputHintActionID()))
        {
            SetIsScanning(true);
        }
    }

    public void SetHatArea(WeatherResearchDataHatArea hatArea)
    {
        this.hatArea = hatArea;
        // Only scanning is cleared; bit 0 stays as it was.
        if(!hatArea)
        {
            SetIsScanning(false);
        }
    }

    private void SetIsScanning(bool bScanning)
    {
        SetCustomBit(1, bScanning);
    }

    private bool IsScanning()
    {
        return GetCustomBit(1);
    }

    public void SetIsActive(bool bActive)
    {
        SetCustomBit(0, bActive);
    }

    private bool IsActive()
    {
        return GetCustomBit(0);
    }
}
