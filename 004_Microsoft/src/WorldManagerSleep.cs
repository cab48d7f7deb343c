using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Server: when every player is in bed sleeping for a few seconds, the night is skipped to the
/// next morning.
/// </summary>
public class WorldManagerSleep : MonoBehaviour
{
    [SerializeField]
    private float secondsAsleepTillMorning = 3.0f;

    private float allAsleepTime = -1.0f;

    private void Update()
    {
        HawkNetworking.HawkNetworkManager networkManager = HawkNetworking.HawkNetworkManager.DefaultInstance;
        if (!networkManager || !networkManager.IsServer() || !GameInstance.InstanceExists || !DayNightCycle.InstanceExists)
        {
            allAsleepTime = -1.0f;
            return;
        }

        if (!AreAllPlayersAsleep(GameInstance.GetRawInstance().GetPlayerControllers()))
        {
            allAsleepTime = -1.0f;
            return;
        }

        if (allAsleepTime < 0.0f)
        {
            allAsleepTime = Time.time;
        }
        else if (Time.time - allAsleepTime >= secondsAsleepTillMorning)
        {
            allAsleepTime = -1.0f;
            DayNightCycle dayNightCycle = DayNightCycle.Instance;
            // Only the night is skipped: a player still in bed in the day changes nothing.
            if (!dayNightCycle.IsDayFast())
            {
                dayNightCycle.SetMorning();
            }
        }
    }

    private static bool AreAllPlayersAsleep(List<PlayerController> playerControllers)
    {
        if (playerControllers == null || playerControllers.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerCharacter playerCharacter = playerControllers[i] ? playerControllers[i].GetPlayerCharacter() : null;
            if (!playerCharacter || !playerCharacter.IsInBedForSleeping())
            {
                return false;
            }
        }
        return true;
    }
}
