/// <summary>
/// Runs the vehicle shop screen. Button clicks go to a VehicleShopDisplay for buying, leaving and
/// browsing, and each change of the display's current item refreshes the price label and whether
/// Buy is clickable. Show(display) subscribes CheckCurrent to the display's onCurrentItemChanged
/// event and Hide(display) unsubscribes it, so the label only updates between those two calls. The
/// overridden Show and Hide free or lock the cursor and switch gameplay input, the minimap and the
/// money counter.
/// </summary>
public class UIPlayerBasedShopVehiclesCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button cancelButton;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button buyButton;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button nextButton;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button backButton;

    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI displayText;

    [UnityEngine.SerializeField]
    private UnityEngine.Localization.LocalizedString freeLocalizedText;

    [UnityEngine.SerializeField]
    private UnityEngine.Localization.LocalizedString notAvailableLocalizedText;

    [UnityEngine.SerializeField]
    private UnityEngine.Localization.LocalizedString ownedLocalizedText;

    private VehicleShopDisplay vehicleShopDisplay;

    protected override void Awake()
    {
        base.Awake();
        if (buyButton)
        {
            buyButton.onClick.AddListener(Buy);
        }

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(Cancel);
        }

        if (nextButton)
        {
            nextButton.onClick.AddListener(NextVehicle);
        }

        if (backButton)
        {
            backButton.onClick.AddListener(PreviousVehicle);
        }
    }

    public void Show(VehicleShopDisplay vehicleShopDisplay)
    {
        this.vehicleShopDisplay = vehicleShopDisplay;
        if (vehicleShopDisplay)
        {
            // Each call adds one subscription and each Hide removes one, so calling Show twice
            // without a Hide in between leaves the handler attached twice.
            vehicleShopDisplay.onCurrentItemChanged += CheckCurrent;
        }

        Show();
    }

    public void Hide(VehicleShopDisplay vehicleShopDisplay)
    {
        // Unsubscribes from the display passed in, not the stored one. The caller must hand back
        // the same instance given to Show for the handler to be removed.
        if (vehicleShopDisplay)
        {
            vehicleShopDisplay.onCurrentItemChanged -= CheckCurrent;
        }

        this.vehicleShopDisplay = null;
        Hide();
    }

    private void CheckCurrent(ShopVehicleItem currentItem)
    {
        // Worked case: with a price of 300 and local money of 500, 500 - 300 = 200 >= 0, so
        // canAfford is true. The label then reads "$300" and Buy is enabled unless the vehicle is
        // already unlocked.
        bool hasItem = currentItem != null;
        bool isOwned = false;
        bool canAfford = false;
        bool canBuy = true;
        string text = null;
        if (hasItem)
        {
            // Because of the |= chain, a free item counts as affordable even without an employment
            // component. With no component and a price above zero, the item counts as
            // unaffordable.
            canAfford |= currentItem.price == 0;
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                canAfford |= playerControllerEmployment.GetLocalMoney() - currentItem.price >= 0;
            }

            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                // Ownership is looked up through the prefab's asset reference and its guid. A
                // prefab with no reference is treated as not owned.
                VehicleAssetReference vehicleReference = UnitySingleton<VehicleManager>.Instance.GetVehicleReference(currentItem.vehiclePrefab);
                if (vehicleReference != null)
                {
                    isOwned = playerControllerUnlocker.IsVehicleUnlocked(vehicleReference.vehicleGuid);
                }
            }

            if (currentItem.price == 0)
            {
                text = freeLocalizedText.GetLocalizedString();
            }
            else
            {
                text = "$" + currentItem.price;
            }
        }

        // Being owned replaces the price text and disables Buy, whatever the player's money.
        if (isOwned)
        {
            text = ownedLocalizedText.GetLocalizedString();
            canBuy = false;
        }

        if (!canAfford)
        {
            canBuy = false;
        }

        if (buyButton)
        {
            buyButton.interactable = canBuy;
        }

        // A null item leaves the text null and canAfford false, so the label falls back to the
        // not-available string and Buy is disabled.
        if (string.IsNullOrEmpty(text))
        {
            text = notAvailableLocalizedText.GetLocalizedString();
        }

        if (displayText)
        {
            displayText.text = text;
        }
    }

    public override void Show()
    {
        base.Show();
        SetCursorVisible(bVisible: true);
        SetGameplayInputEnabled(bEnabled: false);
        if (playerController)
        {
            playerController.SetMinimapVisible(bVisible: false);
        }

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();
            if (genericCanvas)
            {
                genericCanvas.ShowMoney(this);
            }
        }
    }

    public override void Hide()
    {
        base.Hide();
        SetCursorVisible(bVisible: false);
        SetGameplayInputEnabled(bEnabled: true);
        if (playerController)
        {
            playerController.SetMinimapVisible(bVisible: true);
        }

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();
            if (genericCanvas)
            {
                genericCanvas.HideMoney(this);
            }
        }
    }

    private void Buy()
    {
        if (vehicleShopDisplay)
        {
            vehicleShopDisplay.Buy();
        }
    }

    private void Cancel()
    {
        if (vehicleShopDisplay)
        {
            vehicleShopDisplay.Cancel();
        }
    }

    private void NextVehicle()
    {
        if (vehicleShopDisplay)
        {
            vehicleShopDisplay.NextVehicle();
        }
    }

    private void PreviousVehicle()
    {
        if (vehicleShopDisplay)
        {
            vehicleShopDisplay.PreviousVehicle();
        }
    }
}
