/*
 * Lets a player get into a bed to sleep. On the server, entering marks the character as in bed and
 * sleeping, and exiting clears that. While anyone occupies the bed, a Trampoline on a parent
 * object is switched off, and it is switched on again once the occupant count drops to zero. The
 * interact prompt, key display, entry check and lock state depend on whether the player may sleep
 * and on the DayNightCycle. By day the bed is locked for anyone not already in it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

[RequireComponent(typeof(BuyableHouseActionInteractEnterExitLock))]
public class BedActionEnterExitInteract : ActionEnterExitInteract
{
    /// <summary>
    /// Localized prompts are cached in these three fields on first use; a null or empty result is
    /// looked up again on the next call.
    /// </summary>
    string sleepingDisabled_text;
    string sleepingAtNightOnly_text;
    string sleep_text;
    #region Parent
    protected override void OnPlayerEntered(PlayerController playerController)
    {
        base.OnPlayerEntered(playerController);
        // Only the server sets the bed state; the trampoline toggle below runs whether or not this
        // is the server.
        if (networkObject.IsServer())
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(true, CharacterBedMode.Sleeping);
            }
        }
        if(GetControllersInVehicleCount() > 0)
        {
            Trampoline trampoline = GetComponentInParent<Trampoline>();
            if (trampoline)
            {
                trampoline.enabled = false;
            }
        }
    }

    protected override void OnPlayerExited(PlayerController playerController)
    {
        base.OnPlayerExited(playerController);
        if (networkObject.IsServer())
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(false, CharacterBedMode.None);
            }
        }
        // The trampoline is re-enabled only when the last occupant has left, so with two occupants
        // the first exit leaves it disabled.
        if (GetControllersInVehicleCount() <= 0)
        {
            Trampoline trampoline = GetComponentInParent<Trampoline>();
            if (trampoline)
            {
                trampoline.enabled = true;
            }
        }
    }

    #region Interact
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController);
    }
    public override string GetInteractString(PlayerController playerController)
    {
        // Order matters: a missing DayNightCycle or a player not allowed to sleep gets the
        // disabled text even at night, before the day check is reached.
        if(!playerController.IsAllowedToSleep() || !DayNightCycle.InstanceExists)
        {
            // cannot sleep in bed atm
            if (string.IsNullOrEmpty(sleepingDisabled_text))
            {
                sleepingDisabled_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Bed_SleepingDisabled");
            }
            return sleepingDisabled_text;
        }
        if(DayNightCycle.Instance && DayNightCycle.Instance.IsDayFast())
        {
            // cannot sleep in bed because it is day time
            if (string.IsNullOrEmpty(sleepingAtNightOnly_text))
            {
                sleepingAtNightOnly_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Bed_SleepOnlyAtNight");
            }
            return sleepingAtNightOnly_text;
        }

        if (string.IsNullOrEmpty(sleep_text))
        {
            sleep_text = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Bed_Sleep");
        }
        return sleep_text;
    }
    public override bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        // The key is shown only at night for a player allowed to sleep, which is the case where
        // GetInteractString returns the sleep prompt.
        return base.IsInteractKeyDisplayed(playerController) && playerController.IsAllowedToSleep() && DayNightCycle.Instance && !DayNightCycle.Instance.IsDayFast();
    }
    #endregion
    protected override bool IsAvaliableToEnter_NoInteract(PlayerController playerController)
    {
        // Entering without interacting still requires the player to be allowed to sleep.
        return base.IsAvaliableToEnter_NoInteract(playerController) && playerController.IsAllowedToSleep();
    }
    public override bool IsLocked(PlayerController playerController)
    {
        if (base.IsLocked(playerController))
        {
            return true;
        }
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            // A character that is already asleep is locked regardless of the time of day.
            if (playerCharacter && playerCharacter.IsSleeping())
            {
                return true;
            }
            // By day the bed locks for everyone except a character already in bed, so an occupant
            // is not held by the lock; a null controller gets only the base result.
            if (DayNightCycle.Instance && DayNightCycle.Instance.IsDayFast())
            {
                if(playerCharacter && playerCharacter.IsInBed())
                {
                    return false;
                }
                return true;
            }


        }
        return false;
    }

    #endregion
}
