/*
 * A finish-line trigger: when the server sees a player enter, it finds the race gamemode in the
 * scene and reports that player's controller as finished, where ServerPlayerWin ignores repeats.
 */
using ModWobblyLife;
using UnityEngine;

public class WobbleRunWinCheckpoint : WobblyPlayerCharacterTrigger
{
    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);
        WobbleRunGamemode wobbleRunGamemode = FindObjectOfType<WobbleRunGamemode>();
        if (wobbleRunGamemode)
        {
            ModPlayerCharacter modPlayerCharacter = playerCharacter.GetModPlayerCharacter();
            if (modPlayerCharacter)
            {
                wobbleRunGamemode.ServerPlayerWin(modPlayerCharacter.GetPlayerController());
            }
        }
    }
}
