/*
 * Server-side trigger that stops customs for a player character while it is inside: on enter it
 * calls ServerSetAllowCustoms(this, false) and on exit it calls it with true; players without a
 * CharacterCustomize are ignored.
 */
using UnityEngine;

public class DisableCustomsTrigger : WobblyPlayerCharacterTrigger
{
	protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
	{
		base.OnServerPlayerEnter(playerCharacter);

		CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			characterCustomize.ServerSetAllowCustoms(this, false);
		}
	}

	protected override void OnServerPlayerExit(PlayerCharacter playerCharacter)
	{
		base.OnServerPlayerExit(playerCharacter);
		
		CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			characterCustomize.ServerSetAllowCustoms(this, true);
		}
	}
}
