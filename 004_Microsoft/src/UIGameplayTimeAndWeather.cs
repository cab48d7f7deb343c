/*
 * Keeps a clock text and a weather icon in sync with the day-night cycle and the weather system.
 * It subscribes to their events while enabled and applies the current values at once. It also
 * follows the weather trigger reported by the player's gameplay camera effects, whose icon
 * override and rain type take precedence over the global weather.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIGameplayTimeAndWeather : UIPlayerBasedElement
{
    [SerializeField]
    private Image weatherImage;

    [SerializeField]
    private Text timeText;

    /// <summary>
    /// The weather trigger the camera effects last reported; null means no trigger applies, and the
    /// global weather decides the icon.
    /// </summary>
    private WeatherTrigger weatherTrigger;

    protected override void OnEnable()
    {
        base.OnEnable();

        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onDayNightTimeStringUpdated += OnDayNightTimeStringUpdated;
            // Applies the current time straight away so the text is correct before the next update
            // event.
            OnDayNightTimeStringUpdated(DayNightCycle.Instance.GetTimeString());
        }

        if(WeatherSystem.Instance)
        {
            WeatherSystem.Instance.onWeatherChanged += OnWeatherChanged;
            // Same for the weather: the icon is set now rather than on the next change.
            OnWeatherChanged(WeatherSystem.Instance, WeatherSystem.Instance.GetCurrentWeatherData());
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (DayNightCycle.InstanceExists)
        {
            DayNightCycle.Instance.onDayNightTimeStringUpdated -= OnDayNightTimeStringUpdated;
        }

        if(WeatherSystem.InstanceExists)
        {
            WeatherSystem.Instance.onWeatherChanged -= OnWeatherChanged;
        }
    }

    private void OnDayNightTimeStringUpdated(string timeString)
    {
        timeText.text = timeString;
    }

    private void OnWeatherChanged(WeatherSystem weatherSystem, WeatherData weatherData)
    {
        OnWeatherChanged_Internal();
    }

    private void OnWeatherChanged_Internal()
    {
        Sprite weatherIcon = null;
        WeatherRainingType? rainingType = null;

        if (weatherTrigger)
        {
            // A trigger's own icon override wins; its rain type is also passed on if no override
            // icon is set.
            weatherIcon = weatherTrigger.GetWeatherIconOverride();
            rainingType = weatherTrigger.GetWeatherRainingType();
        }

        if(!weatherIcon && WeatherSystem.Instance != null)
        {
            // rainingType stays null when there is no trigger.
            weatherIcon = WeatherSystem.Instance.GetCurrentWeatherIcon(rainingType);
        }

        // If no icon is found, the image keeps the sprite it already had.
        if(weatherIcon && weatherImage)
        {
            this.weatherImage.sprite = weatherIcon;
        }
    }

    public override void AssignPlayerController(PlayerController playerController)
    {
        base.AssignPlayerController(playerController);

        playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
        // If the camera already exists, the handler runs now, so assigning a controller after
        // camera creation still wires up the trigger events.
        if (playerController.GetGameplayCamera())
        {
            OnGameplayCameraCreated(playerController, playerController.GetGameplayCamera());
        }
    }

    private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        GameplayCameraFX cameraFX = gameplayCamera.GetGameplayCameraFX();
        if (cameraFX)
        {
            cameraFX.onWeatherTriggerChanged += OnWeatherTriggerChanged;
        }
    }

    private void OnWeatherTriggerChanged(WeatherTrigger weatherTrigger)
    {
        // May be null, in which case the icon falls back to the weather system alone.
        this.weatherTrigger = weatherTrigger;
        OnWeatherChanged_Internal();
    }
}
