/*
 * Routes shop show and hide requests to five child canvases, one each for vehicles, vehicle
 * customisation, dye, props and pet adoption. Each method passes its shop object to the matching
 * child and does nothing when that child is not assigned. Awake sets the starting visibility, and
 * the children's own Show and Hide calls decide what appears after that.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class UIPlayerBasedGameplayShopCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedShopVehiclesCanvas vehiclesShopCanvas;
    [SerializeField] private UIPlayerBasedShopDyeCanvas dyeCanvas;
    [SerializeField] private UIPlayerBasedShopVehicleCustomizeCanvas vehicleCustomizeCanvas;
    [SerializeField] private UIPlayerBasedShopPetAdoptionCanvas petAdoptionCanvas;
    [SerializeField] private UIPlayerBasedShopPropCanvas propShopCanvas;

    protected override void Awake()
    {
        base.Awake();

        // The pet adoption canvas stays shown as a container from here on, because its
        // ShowPetAdoption and HidePetAdoption only toggle the panels inside it. The other four
        // children start hidden until their Show call.
        petAdoptionCanvas?.ForceShow();
        vehiclesShopCanvas?.ForceHide();
        dyeCanvas?.ForceHide();
        vehicleCustomizeCanvas?.ForceHide();
        propShopCanvas?.ForceHide();
    }

    public void ShowVehiclesCanvas(VehicleShopDisplay vehicleShopDisplay)
    {
        vehiclesShopCanvas?.Show(vehicleShopDisplay);
    }

    public void HideVehiclesCanvas(VehicleShopDisplay vehicleShopDisplay)
    {
        vehiclesShopCanvas?.Hide(vehicleShopDisplay);
    }

    public void ShowVehicleCustomizeCanvas(VehicleCustomizeShopDisplay customizeDisplay)
    {
        vehicleCustomizeCanvas?.Show(customizeDisplay);
    }

    public void HideVehicleCustomizeCanvas(VehicleCustomizeShopDisplay customizeDisplay)
    {
        vehicleCustomizeCanvas?.Hide(customizeDisplay);
    }

    public void ShowDyeCanvas(DyeShop dyeShop)
    {
        dyeCanvas?.Show(dyeShop);
    }

    public void HideDyeCanvas(DyeShop dyeShop)
    {
        dyeCanvas?.Hide(dyeShop);
    }

    public void ShowPropShopCanvas(PropShop propShop)
    {
        propShopCanvas?.Show(propShop);
    }

    /// <summary>
    /// Unlike the other hide methods, the prop canvas is hidden without being told which shop
    /// closed.
    /// </summary>
    public void HidePropShopCanvas()
    {
        propShopCanvas?.Hide();
    }

    public void ShowPetAdoptionCanvas(PetShopDisplay shopDisplay)
    {
        petAdoptionCanvas?.ShowPetAdoption(shopDisplay);
    }

    public void HidePetAdoptionCanvas(PetShopDisplay shopDisplay)
    {
        petAdoptionCanvas?.HidePetAdoption(shopDisplay);
    }
}
