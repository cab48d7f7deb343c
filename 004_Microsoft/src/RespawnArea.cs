/*
 * On the server, respawns a player character that enters a linked trigger collider, provided every
 * enabled predicate and the shouldRespawn delegate agree. The nearest valid spawn point, by
 * squared distance to the player's position, is passed to the current gamemode's respawn call;
 * without one, the gamemode's other overload is used. Listeners are notified and the character
 * object is deactivated afterwards. Nothing happens when no gamemode is available.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class RespawnArea : MonoBehaviour
{
    [SerializeField] private ColliderTriggerEvent colliderTriggerEvent = null;
    [SerializeField] private PlayerCharacterSpawnPoint[] spawnPoints = null;
    [SerializeField] private PredicateComponent[] enabledPredicates = null;
    public Action<PlayerController> onServerRespawned;
    public Action<PlayerController> onServerRespawnedUsingSpawnPoint;

    /// <summary>
    /// Invoked for each entering character; a false result cancels the respawn.
    /// </summary>
    public HawkFuncBool<PlayerCharacter> shouldRespawn = new HawkFuncBool<PlayerCharacter>();

    private void Start()
    {
        if (colliderTriggerEvent)
        {
            colliderTriggerEvent.onTriggerEnter.AddListener(OnTriggerEventTriggered);
        }
    }

    private void OnTriggerEventTriggered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Respawning is decided on the server; clients receiving the same trigger ignore it.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        // Inactive characters are ignored, so a character deactivated below does not trigger again
        // through this check.
        if (playerCharacter && playerCharacter.gameObject.activeInHierarchy)
        {
            OnPlayerCharacterEntered(playerCharacter);
        }
    }

    private void OnPlayerCharacterEntered(PlayerCharacter playerCharacter)
    {
        if (enabledPredicates != null)
        {
            foreach (PredicateComponent predicate in enabledPredicates)
            {
                // Any single false predicate cancels the respawn.
                if (!predicate.IsTrue())
                    return;
            }
        }
        
        if (!shouldRespawn.Invoke(playerCharacter))
        {
            return;
        }

        PlayerCharacterSpawnPoint closestSpawnPoint = null;
        // Squared distances are compared, which avoids square roots without changing which point
        // is closest; with <=, the later of two equally close points wins.
        float closestDist = float.MaxValue;
        Vector3 position = playerCharacter.GetPlayerPosition();
        for (int i = 0; i < spawnPoints.Length; i++)
        {
            var spawnPoint = spawnPoints[i];
            if (spawnPoint && spawnPoint.GetSpawnTransform())
            {
                float dist = (position - spawnPoint.GetSpawnTransform().position).sqrMagnitude;
                if (dist <= closestDist)
                {
                    closestDist = dist;
                    closestSpawnPoint = spawnPoint;
                }
            }
        }

        BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        if (gamemode)
        {
            if (closestSpawnPoint)
            {
                gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), closestSpawnPoint);
                // Fires only when a spawn point was used; onServerRespawned below fires in both
                // cases.
                onServerRespawnedUsingSpawnPoint?.Invoke(playerCharacter.GetPlayerController());
            }
            else
            {
                gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController());
            }
            
            onServerRespawned?.Invoke(playerCharacter.GetPlayerController());
            // Deactivation comes after the respawn call and both callbacks.
            playerCharacter.gameObject.SetActive(false);
        }
    }
}
