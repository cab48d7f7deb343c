/*
 * When a player character enters, respawns it at a random spawn point through the gamemode found
 * in the scene and grants every reward to its controller.
 */
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class RespawnRewardTrigger : MonoBehaviour
{
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField]
    private RewardData[] rewards;

    private PlayerCharacter playerCharacterLast;

    void OnTriggerEnter(Collider other)
    {
        PlayerCharacter playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        // The most recent player is remembered, so the same player entering again is ignored until
        // another player enters.
        if(playerCharacter && playerCharacterLast != playerCharacter)
        {
            playerCharacterLast = playerCharacter;

            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                BaseGamemode gamemode = FindObjectOfType<BaseGamemode>();

                if(gamemode)
                {
                    // The upper bound is exclusive, so three spawn points give index 0, 1 or 2;
                    // spawnPoints must not be empty, or the indexing throws.
                    int randomIndex = Random.Range(0, spawnPoints.Length);
                    PlayerCharacterSpawnPoint spawnPoint = spawnPoints[randomIndex];
                    if(spawnPoint)
                        gamemode.RespawnPlayerCharacter(playerController, spawnPoint, true, null);
                }

                // Rewards are given even when no gamemode is found.
                PlayerController[] controllers = new[] { playerController };
                for (int i = 0; i < rewards.Length; i++)
                {
                    if (rewards[i])
                        rewards[i].Reward(controllers);
                }
            }
        }
    }
}
