/*
 * Lets the server force a chosen weather and then restore random weather about one in-game day
 * later. ServerPickWeather applies the weather through the WeatherSystem on the same object, then
 * restarts one tracked coroutine. Picking again before the day is up therefore resets the timer
 * instead of stacking restorers.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[System.Serializable]
public class WeatherMachine_WeatherSystemData
{
    public byte weatherIndex;
    public AssetReferenceSprite iconSprite;
    public LocalizedString descriptionText;
    public int cost = 200;
}

public class WeatherMachine_WeatherSystem : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WeatherMachine_WeatherSystemData[] datas;

    /// <summary>
    /// Holds the pending restore coroutine so that a new pick can cancel it; it is null until the
    /// first pick.
    /// </summary>
    private Coroutine weatherMachineCoroutine;

    public void ServerPickWeather(byte weatherIndex)
    {
        if(!IsServer())
        {
            return;
        }

        // Setting to new weather type
        WeatherSystem weatherSystem = GetComponent<WeatherSystem>();
        if (weatherSystem)
        {
            // locked until next day
            weatherSystem.ServerSetWeatherByIndex(weatherIndex, false, 1000000);
        }

        if (weatherMachineCoroutine != null)
        {
            StopCoroutine(weatherMachineCoroutine);
        }

        weatherMachineCoroutine = StartCoroutine(ServerTurnBackToNormal());
    }

    private IEnumerator ServerTurnBackToNormal()
    {
        DayNightCycle dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle)
        {
            // Waits for the time of day to wrap below its starting value, then to climb back to
            // it. Example: picked at 0.7, readings of 0.9 then 0.05 set bNextDay, and the loop
            // ends once time reaches 0.7 again.
            float timeOfDayWhenTurned = dayNightCycle.GetTimeOfDay();
            // just to make sure turning time by player itself does not send back to normal weather
            bool bNextDay = false;
            while (true)
            {
                yield return null;
                float currentTimeOfDay = dayNightCycle.GetTimeOfDay();
                if (!bNextDay)
                {
                    bNextDay = currentTimeOfDay < timeOfDayWhenTurned;
                }
                else
                {
                    if (currentTimeOfDay >= timeOfDayWhenTurned)
                    {
                        break;
                    }
                }
            }
        }

        // Reached at once, without waiting a frame, when no DayNightCycle instance exists.
        WeatherSystem weatherSystem = GetComponent<WeatherSystem>();
        if (weatherSystem)
        {
            // unlock weather and change to next random weather type
            weatherSystem.NextRndWeatherType();
        }
    }

    public WeatherMachine_WeatherSystemData[] GetSystemDatas()
    {
        return datas;
    }
}
