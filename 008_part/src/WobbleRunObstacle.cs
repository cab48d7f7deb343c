/*
 * Base for obstacles that are active only while at least one player stands in an assigned trigger
 * area. Network start subscribes to the trigger's first-enter and last-exit events and sets the
 * initial state from the current overlap count. Each change stores the flag before calling the
 * virtual hook, so IsObstacleEnabled already reports the new state inside OnObstacleEnabled and
 * OnObstacleDisabled.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public abstract class WobbleRunObstacle : HawkNetworkBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger areaTrigger = null;

    private bool bObstacleEnabled = false;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // With no trigger assigned, neither hook ever runs and the flag stays false.
        if (areaTrigger)
        {
            areaTrigger.onFirstPlayerEnter += OnFirstPlayerEnter;
            areaTrigger.onLastPlayerExit += OnLastPlayerExit;

            if (areaTrigger.GetOverlappingPlayers().Count > 0)
            {
                ObstacleEnabled();
            }
            else
            {
                ObstacleDisabled();
            }
        }
    }

    void OnFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        ObstacleEnabled();
    }

    void OnLastPlayerExit(PlayerCharacter playerCharacter)
    {
        ObstacleDisabled();
    }

    private void ObstacleEnabled()
    {
        bObstacleEnabled = true;
        OnObstacleEnabled();
    }

    private void ObstacleDisabled()
    {
        bObstacleEnabled = false;
        OnObstacleDisabled();
    }

    protected virtual void OnObstacleEnabled() { }

    protected virtual void OnObstacleDisabled() { }

    public bool IsObstacleEnabled() { return bObstacleEnabled; }
}
