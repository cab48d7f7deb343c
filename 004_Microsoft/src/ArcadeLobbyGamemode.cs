/*
 * Arcade lobby gamemode that gives each player controller a character as soon as it spawns, and
 * respawns it right after every server-side death. Spawn points come from the base gamemode first,
 * falling back to a serialized list walked round-robin.
 */
using HawkNetworking;
using UnityEngine;

public class ArcadeLobbyGamemode : BaseGamemode
{
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;
    private int spawnPointIndex = 0;

    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);

        SpawnPlayerCharacter(playerController, null);
    }

    protected override void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerDied(playerController, playerCharacter);

        RespawnPlayerCharacter(playerController, -1);
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint basePlayerSpawnPoint = base.GetPlayerSpawnPoint(playerController);
        if(basePlayerSpawnPoint)
        {
            return basePlayerSpawnPoint;
        }

        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            // The index is incremented before the modulo, so the first pick is index 1; with 3
            // points the order is 1, 2, 0, 1.
            spawnPointIndex++;
            spawnPointIndex %= spawnPoints.Length;

            PlayerCharacterSpawnPoint spawnPoint = spawnPoints[spawnPointIndex];
            
            return spawnPoint;
        }

        return null;
    }

    public override bool IsRespawningAllowed()
    {
        return true;
    }
}
