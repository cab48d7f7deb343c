/*
 * Drives the prop shop screen for one player: Show(propShop) records the shop, clears the
 * selection and builds one button per catalog entry, and SetSelectedPropItem sets the selection
 * and refreshes the title, cost and buy button. Buy and exit clicks forward to the shop together
 * with this canvas's player controller, and hiding destroys the buttons and forgets the shop.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// The prop shop's screen: a button per prop of the shop's catalog; the selected prop's title and
/// cost are shown and the buy button purchases it from the shop, the exit button leaves the shop.
/// </summary>
public class UIPlayerBasedShopPropCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPropShopItemButton itemButtonPrefab;
    [SerializeField] private Transform itemButtonsParent;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private Button buyButton;
    [SerializeField] private Button exitButton;

    private readonly List<UIPropShopItemButton> itemButtons = new List<UIPropShopItemButton>();

    /// <summary>
    /// selectedPropItem feeds the displayed title and cost, while selectedPropItemRef is what
    /// Purchase receives, so the two are set together.
    /// </summary>
    private PropShop propShop;
    private ShopPropItem selectedPropItem;
    private AssetReferenceT<ShopPropItem> selectedPropItemRef;

    protected override void Awake()
    {
        base.Awake();

        if (buyButton)
        {
            buyButton.onClick.AddListener(OnBuyClicked);
        }
        if (exitButton)
        {
            exitButton.onClick.AddListener(OnExitClicked);
        }
    }

    public void Show(PropShop propShop)
    {
        this.propShop = propShop;
        // Clearing the selection before building the buttons leaves the title and cost blank and
        // the buy button disabled until a selection arrives.
        selectedPropItem = null;
        selectedPropItemRef = null;
        RefreshSelected();
        CreateItemButtons();
        Show();
    }

    public override void Hide()
    {
        base.Hide();
        // Buttons are destroyed on every hide, so the next Show rebuilds them from the shop's
        // current catalog.
        ClearItemButtons();
        propShop = null;
    }

    public override void ForceHide()
    {
        base.ForceHide();
        ClearItemButtons();
        propShop = null;
    }

    public void SetSelectedPropItem(ShopPropItem propItem, AssetReferenceT<ShopPropItem> propItemRef)
    {
        selectedPropItem = propItem;
        selectedPropItemRef = propItemRef;
        RefreshSelected();
    }

    private void CreateItemButtons()
    {
        // Clearing first keeps a repeated call from leaving duplicate buttons.
        ClearItemButtons();

        ShopPropCatalog catalog = propShop ? propShop.GetPropCatalog() : null;
        AssetReferenceT<ShopPropItem>[] propItems = catalog ? catalog.GetPropItems() : null;
        if (propItems == null || !itemButtonPrefab)
        {
            return;
        }

        for (int i = 0; i < propItems.Length; i++)
        {
            UIPropShopItemButton itemButton = Instantiate(itemButtonPrefab, itemButtonsParent ? itemButtonsParent : transform);
            // The third argument is true only for the first button (i == 0).
            itemButton.Set(this, propItems[i], i == 0);
            itemButtons.Add(itemButton);
        }
    }

    private void ClearItemButtons()
    {
        for (int i = 0; i < itemButtons.Count; i++)
        {
            if (itemButtons[i])
            {
                Destroy(itemButtons[i].gameObject);
            }
        }
        itemButtons.Clear();
    }

    private void RefreshSelected()
    {
        if (titleText)
        {
            titleText.text = selectedPropItem && selectedPropItem.propTitleLocalized != null ? selectedPropItem.propTitleLocalized.GetLocalizedString() : string.Empty;
        }
        if (costText)
        {
            costText.text = selectedPropItem ? selectedPropItem.cost.ToString() : string.Empty;
        }
        if (buyButton)
        {
            PlayerControllerEmployment employment = playerController ? playerController.GetPlayerControllerEmployment() : null;
            // Buy is enabled only when an item is selected, the player has an employment component
            // and local money is at least the cost: 50 against a cost of 50 enables it, 49 does
            // not.
            buyButton.interactable = selectedPropItem && employment && employment.GetLocalMoney() >= selectedPropItem.cost;
        }
    }

    private void OnBuyClicked()
    {
        if (propShop && playerController && selectedPropItemRef != null)
        {
            propShop.Purchase(playerController, selectedPropItemRef);
        }
    }

    private void OnExitClicked()
    {
        if (propShop && playerController)
        {
            propShop.ExitShop(playerController);
        }
    }
}
