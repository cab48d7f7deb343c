/*
 * Adapts a mod-defined enter/exit action to the game's ActionEnterExitInteract. Setup converts the
 * mod's seats and camera focus into game types and copies its exit-collision flag. Entry is
 * allowed only when the base checks and the mod's own check both pass.
 */
using ModWobblyLife;
using UnityEngine;

public class ModdableActionEnterExitInteract : ActionEnterExitInteract
{
    private ModActionEnterExitInteract modActionEnter;

    public void Setup(ModActionEnterExitInteract modActionEnter)
    {
        // A null mod action leaves everything unset, so IsAvaliableToEnter then always refuses.
        if (!modActionEnter) return;

        this.modActionEnter = modActionEnter;

        var seatAllocation = modActionEnter.GetSeatAllocation();
        // Camera focus and the exit flag are copied only when the mod supplies a seat allocation.
        if (seatAllocation != null)
        {
            var modSeats = seatAllocation.GetPlayerSeats();
            if (modSeats != null)
            {
                PlayerSeat[] seats = new PlayerSeat[modSeats.Length];
                for (int i = 0; i < modSeats.Length; i++)
                {
                    seats[i] = PlayerSeat.Mod_Convert(modSeats[i]);
                }
                this.seatAllocation.SetSeats(seats);
            }
            this.cameraFocus = CameraFocus.Mod_Convert(modActionEnter.GetCameraFocus());
            bDisableExitCollisionCheck = modActionEnter.IsDisableExitCollisionCheck();
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController)) return false;

        if (modActionEnter)
        {
            var modPC = playerController.GetModPlayerController();
            if (modPC)
            {
                return modActionEnter.IsAvaliableToEnter(modPC);
            }
        }
        // Entry is refused without a mod action or without a mod player controller.
        return false;
    }
}
