/*
 * Gives a player the spawn point chosen by the base gamemode, and falls back to the serialized
 * spawn point when the base returns none.
 */
using ModWobblyLife;
using UnityEngine.SceneManagement;
using UnityEngine;

public class SandboxGamemode : ModGamemode
{
    [SerializeField]
    private ModPlayerCharacterSpawnPoint spawnPoint;

    public override ModPlayerCharacterSpawnPoint GetPlayerSpawnPoint(ModPlayerController playerController)
    {
        ModPlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);
        if (!spawnPoint)
        {
            spawnPoint = this.spawnPoint;
        }

        return spawnPoint;
    }
}
