/*
 * Lobby movement step that turns by the look angles only when a gameplay camera exists, then
 * always applies move axes and jump, ignoring bInputEnabled.
 */
using Rewired;
using UnityEngine;

public class LobbyPlayerCharacterMovement : PlayerCharacterMovement
{
    protected override void SimulateMovement(PlayerInput input, bool bInputEnabled)
    {
        if (input.bGameplayCameraExists)
        {
            SetRotation(input.yRotationAngle, input.xRotationAngle);
        }

        GetMovement(input.horizontal, input.vertical);
        SimulateJump(input.bJump);
    }
}
