/*
 * Shows the dye shop for one player: the canvas itself and the dye clothes panel inside it.
 * Show(DyeShop) opens the canvas, stores the shop and then opens the panel with it. The Show and
 * Hide overrides also turn the shared money display on and off.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIPlayerBasedShopDyeCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedShopDyeClothes dyeClothes;

    private DyeShop dyeShop;

    protected override void Awake()
    {
        base.Awake();

        if (dyeClothes)
        {
            // The panel is given this canvas and starts hidden until a dye shop opens it.
            dyeClothes.Initialize(this);
            dyeClothes.ForceHide();
        }
    }

    public void Show(DyeShop dyeShop)
    {
        Show();
        
        // Set after Show() but before ShowDyeClothes, which returns early when no shop is stored.
        this.dyeShop = dyeShop;

        ShowDyeClothes();
    }

    public void Hide(DyeShop dyeShop)
    {
        // The dyeShop argument is not used, and the stored shop is kept.
        Hide();

        if (dyeClothes)
        {
            dyeClothes.Hide();
        }
    }

    public override void Show()
    {
        base.Show();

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

    public void ShowDyeClothes()
    {
        if (!dyeShop)
        {
            return;
        }

        if (dyeClothes)
        {
            dyeClothes.Show(dyeShop);
        }
    }
}
