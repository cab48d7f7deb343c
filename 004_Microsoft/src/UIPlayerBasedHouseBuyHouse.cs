/*
 * Drives a buy, sell and cancel panel for a house sign. Show(houseSign) stores the sign and opens
 * the panel, which shows the cursor, disables gameplay input and keeps the money display visible
 * by locking it with this panel as the handle; it then sets each button's interactability from the
 * player's money and house unlocks. Hide reverses these steps, releases the money lock and clears
 * the sign. Each button forwards to the sign with the player controller and then disables itself,
 * and selling first goes through a localized confirmation prompt.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ModWobblyLife;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class UIPlayerBasedHouseBuyHouse : UIPlayerBasedElement {
    [SerializeField]
    private Button buyButton;
    
    [SerializeField]
    private Button sellButton;

    [SerializeField]
    private Button cancelButton;

    [SerializeField]
    private TextMeshProUGUI moneyText;

    private BuyHouseSign houseSign;

    protected override void Awake() {
        base.Awake();

        if (buyButton) {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }
        
        if (sellButton) {
            sellButton.onClick.AddListener(OnSellButtonClicked);
        }

        if (cancelButton) {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }
    }

    public void Show(BuyHouseSign houseSign) {
        this.houseSign = houseSign;

        // The panel opens before the house check, so when the sign has no buyable house, the
        // buttons keep their states from the previous showing.
        Show();

        var buyableHouse = houseSign.GetBuyableHouse();

        if (!buyableHouse) {
            return;
        }

        // Stays 0 when there is no controller or employment component, which can leave buy
        // disabled.
        int localMoney = 0;

        if (playerController) {
            var employment = playerController.GetPlayerControllerEmployment();
            
            if (employment) {
                localMoney = employment.GetLocalMoney();
            }
        }

        var unlocker = playerController.GetPlayerControllerUnlocker();
        bool isUnlocked = unlocker ? unlocker.IsHouseUnlocked(buyableHouse) : false;
        // Owning any house, even a different one, blocks buying: with one house unlocked, this is
        // true for every sign.
        bool hasPurchasedHouse = unlocker ? unlocker.GetHousesUnlockedCount() >= 1 : false;

        if (buyButton) {
            // Buying requires enough money, that this house is not already unlocked, and that no
            // other house is owned yet.
            buyButton.interactable = buyableHouse && buyableHouse.IsEnoughMoney(localMoney) && !isUnlocked && !hasPurchasedHouse;
        }

        if (cancelButton) {
            cancelButton.interactable = true;
        }

        if (moneyText) {
            moneyText.text = "$" + buyableHouse.GetHousePrice();
        }

        if (sellButton) {
            // Only an owner of this specific house can sell it.
            sellButton.interactable = isUnlocked;
        }
    }

    public override void Show() {
        base.Show();

        SetCursorVisible(true);
        SetGameplayInputEnabled(false);

        var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas) {
            var genericCanvas = gameplayCanvas.GetGenericCanvas();
            if (genericCanvas) {
                // Passing this panel as the handle pairs with HideMoney(this) in Hide, keeping the
                // money visible for as long as the panel is open.
                genericCanvas.ShowMoney(this);
            }
        }
    }

    public override void Hide() {
        base.Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas) {
            var genericCanvas = gameplayCanvas.GetGenericCanvas();
            if (genericCanvas) {
                genericCanvas.HideMoney(this);
            }
        }

        // Clearing the sign makes later Buy and Cancel clicks skip the sign.
        houseSign = null;
    }

    private void OnBuyButtonClicked() {
        if (houseSign) {
            houseSign.Buy(GetPlayerController());
        }

        if (buyButton) {
            // Disabled after one click, so a second purchase cannot be sent until Show
            // recalculates the button states.
            buyButton.interactable = false;
        }
    }
    
    private void OnSellButtonClicked() {
        if (!playerBasedUI) {
            return;
        }

        var prompt = playerBasedUI.GetUIPromptCanvas();
        if (prompt) {
            BuyableHouse buyableHouse = houseSign.GetBuyableHouse();
            if (buyableHouse) {
                var title = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_SellHouse");
                // The sell price is passed as the format argument of the localized confirmation
                // text.
                var desc = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_SellHouse_AreYouSure", new object[] { buyableHouse.GetHouseSellPrice() });

                // Only the confirm button carries an action; the cancel button's null action just
                // closes the prompt without selling.
                prompt.ShowPrompt(
                    title, 
                    desc, 
                    new []{
                        new PromptButtonAction(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_SellHouse_Sell"), SellHouse),
                        new PromptButtonAction(LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Cancel"), null)
                    }
                );
            }
        }
    }

    private void SellHouse() {
        if (houseSign) {
            houseSign.Sell(GetPlayerController());
        }

        if (sellButton) {
            // Disabled after selling, like the buy button, until the next Show.
            sellButton.interactable = false;
        }
    }

    private void OnCancelButtonClicked() {
        if (houseSign) {
            houseSign.Cancel(GetPlayerController());
        }

        if (cancelButton) {
            // Stays disabled until the next Show sets it back to interactable.
            cancelButton.interactable = false;
        }
    }
}
