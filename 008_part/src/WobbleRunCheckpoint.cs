/*
 * A player trigger that reports players who enter it to the checkpoint system on the server, and
 * hands out one of its own spawn points for respawning there. When the arcade setting
 * "checkpointsenabled" exists and is false, the server destroys this checkpoint's network object
 * during NetworkPost.
 */
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class WobbleRunCheckpoint : WobblyPlayerCharacterTrigger
{
    [SerializeField] private ModPlayerCharacterSpawnPoint[] spawnPoints;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        // If the setting is absent, GetSetting returns false and the checkpoint is kept.
        if (networkObject.IsServer() && UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.GetSetting("checkpointsenabled", out bool checkpointsEnabled))
        {
            if (!checkpointsEnabled)
            {
                networkObject.Destroy();
            }
        }
    }

    protected override void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnPlayerEnter(playerCharacter);
        // Only the server reports; the checkpoint system decides whether this checkpoint beats the
        // player's stored one.
        if(networkObject != null && networkObject.IsServer())
        {
            ModPlayerCharacter modPlayerCharacter = playerCharacter.GetModPlayerCharacter();
            if(modPlayerCharacter)
            {
                UnitySingleton<WobbleRunCheckpointSystem>.Instance.CheckPointReached(modPlayerCharacter.GetPlayerController(), this);
            }
        }
    }

    protected override void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnPlayerExit(playerCharacter);

    }

    public ModPlayerCharacterSpawnPoint GetRandomSpawnPoint()
    {
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            // The int overload of Random.Range excludes the upper bound, so three spawn points
            // give index 0, 1 or 2.
            return spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
        }
        return null;
    }
}
