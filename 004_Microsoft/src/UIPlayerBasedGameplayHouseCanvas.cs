/*
 * Gives the house canvas one optional buy-house panel, force-hidden in Awake; ShowBuyHouse and
 * HideBuyHouse forward to it and do nothing when it is unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ModWobblyLife;

public class UIPlayerBasedGameplayHouseCanvas : UIPlayerBasedCanvas {
    [SerializeField]
    private UIPlayerBasedHouseBuyHouse buyHouse;

    protected override void Awake() {
        base.Awake();

        buyHouse?.ForceHide();
    }

    public void ShowBuyHouse(BuyHouseSign houseSign) {
        if (buyHouse) {
            buyHouse.Show(houseSign);
        }
    }

    public void HideBuyHouse() {
        if (buyHouse) {
            buyHouse.Hide();
        }
    }
}
