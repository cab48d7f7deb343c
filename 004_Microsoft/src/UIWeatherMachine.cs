/*
 * Shows the weathers that the world's WeatherSystem offers, one button per weather, and buys a
 * weather through the machine set by Set. Awake ties each button to its index once. Set and Show
 * both rebuild the state by fetching the weather list again, enabling each button, and showing the
 * first weather's description and cost. A click fetches the list again, shows that weather's info
 * and asks the machine to purchase it for the seated player.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The weather machine's screen for the seated player: one button per weather the world's weather
/// system offers the machine (with its cost and description); a button can be used when the go is
/// free or the player has the money, and buys that weather from the machine.
/// </summary>
public class UIWeatherMachine : UIPlayerBasedCanvas
{
    [SerializeField] private Button[] weatherButtons = new Button[0];
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private TextMeshProUGUI costText;

    private WeatherMachine weatherMachine;

    protected override void Awake()
    {
        base.Awake();

        for (int i = 0; i < weatherButtons.Length; i++)
        {
            // Each listener captures its own copy of the index; a lambda that captured i would see
            // the loop's final value.
            int index = i;
            if (weatherButtons[i])
            {
                weatherButtons[i].onClick.AddListener(() => OnWeatherClicked(index));
            }
        }
    }

    public void Set(WeatherMachine weatherMachine, ActionEnterExitInteract actionInteract)
    {
        this.weatherMachine = weatherMachine;
        Refresh();
    }

    public override void Show()
    {
        base.Show();
        Refresh();
    }

    /// <summary>The weathers of the machine's part of the world's weather system.</summary>
    private WeatherMachine_WeatherSystemData[] GetWeathers()
    {
        WeatherSystem weatherSystem = UnitySingleton<WeatherSystem>.Instance;
        WeatherMachine_WeatherSystem weatherMachineSystem = weatherSystem ? weatherSystem.GetComponent<WeatherMachine_WeatherSystem>() : null;
        WeatherMachine_WeatherSystemData[] weathers = weatherMachineSystem ? weatherMachineSystem.GetSystemDatas() : null;
        // An empty array lets callers index and loop without null checks when the system or its
        // data is missing.
        return weathers ?? new WeatherMachine_WeatherSystemData[0];
    }

    private void Refresh()
    {
        WeatherMachine_WeatherSystemData[] weathers = GetWeathers();
        bool bFree = weatherMachine && weatherMachine.IsAllowedFreeGo();
        PlayerControllerEmployment employment = playerController ? playerController.GetPlayerControllerEmployment() : null;
        // With no employment, money is 0, so only a free go or a weather costing 0 enables a
        // button.
        int money = employment ? employment.GetLocalMoney() : 0;

        // Button i pairs with weather i; buttons beyond the list keep their previous interactable
        // state.
        for (int i = 0; i < weatherButtons.Length && i < weathers.Length; i++)
        {
            if (weatherButtons[i] && weathers[i] != null)
            {
                // Example: cost 50 with 40 money and no free go leaves the button disabled.
                weatherButtons[i].interactable = bFree || weathers[i].cost <= money;
            }
        }

        if (weathers.Length > 0 && weathers[0] != null)
        {
            ShowWeatherInfo(weathers[0], bFree);
        }
    }

    private void ShowWeatherInfo(WeatherMachine_WeatherSystemData weather, bool bFree)
    {
        if (descriptionText && weather.descriptionText != null)
        {
            descriptionText.text = weather.descriptionText.GetLocalizedString();
        }
        if (costText)
        {
            costText.text = bFree ? "0" : weather.cost.ToString();
        }
    }

    private void OnWeatherClicked(int index)
    {
        WeatherMachine_WeatherSystemData[] weathers = GetWeathers();
        // The index is checked against a freshly fetched list, which can be shorter than the
        // button array.
        if (!weatherMachine || index >= weathers.Length || weathers[index] == null || !playerController)
        {
            return;
        }

        ShowWeatherInfo(weathers[index], weatherMachine.IsAllowedFreeGo());
        weatherMachine.Purchase(playerController, weathers[index]);
    }
}
