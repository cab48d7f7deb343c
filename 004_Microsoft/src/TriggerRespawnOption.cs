/*
 * A respawn option that becomes available to a player when their character touches its trigger,
 * and that respawns the player at a configured spawn point.
 */
using UnityEngine;

public class TriggerRespawnOption : RespawnOption
{
    [SerializeField] private PlayerCharacterSpawnPoint spawnPoint;

    protected override void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
    {
        gamemode.RespawnPlayerCharacter(playerController, this.spawnPoint);
    }

    public override Vector3 GetRespawnPointPosition()
    {
        if (this.spawnPoint)
        {
            return this.spawnPoint.transform.position;
        }
        
        // Without a spawn point, the option's own position is used, which is also what
        // distance-based choosers measure.
        return transform.position;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Looks in parents so that a hit on any child collider of a character counts.
        PlayerCharacter playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter)
        {
            // Setup respawn option here (Playerone saves at checkpoint)
            MakeAvaliable(playerCharacter.GetPlayerController());
        }
    }
}
