/*
 * Respawns a player through the gamemode at the assigned override spawn point, or through the
 * gamemode's default overload when none is set; the reported respawn position follows the same
 * rule.
 */
using UnityEngine;

public class DefaultRespawnOption : RespawnOption
{
	[SerializeField]
	private PlayerCharacterSpawnPoint overrideSpawnPoint;

	protected override void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
	{
		if (overrideSpawnPoint)
		{
			gamemode.RespawnPlayerCharacter(playerController, overrideSpawnPoint, true);
		}
		else
		{
			gamemode.RespawnPlayerCharacter(playerController);
		}
	}

	public override Vector3 GetRespawnPointPosition()
	{
		if (overrideSpawnPoint)
		{
			return overrideSpawnPoint.GetSpawnTransform().position;
		}
		else
		{
			return transform.position;
		}
	}
}
