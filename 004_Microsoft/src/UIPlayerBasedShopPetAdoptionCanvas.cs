/*
 * Chooses which of two pet panels a player sees at a pet shop: the adoption panel when the pet is
 * unlocked for this player, otherwise the locked panel.
 */
using UnityEngine;

public class UIPlayerBasedShopPetAdoptionCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedShopPetAdoption petAdoption;
    [SerializeField] private UIPlayerBasedShopPetAdoptionLocked petAdoptionLocked;

    protected override void Awake()
    {
        base.Awake();

        petAdoption?.ForceHide();
        petAdoptionLocked?.ForceHide();
    }

    public void ShowPetAdoption(PetShopDisplay petShopDisplay)
    {
        if (!petShopDisplay)
        {
            return;
        }

        bool bIsPetUnlocked = petShopDisplay.IsPetUnlocked(playerController);

        // Both panels are hidden first so that only one is visible afterwards, even if the unlock
        // state changed since the last call.
        HidePetAdoption(petShopDisplay);

        if (bIsPetUnlocked)
        {
            if (petAdoption)
            {
                petAdoption.Show(petShopDisplay);
            }
        }
        else if (petAdoptionLocked)
        {
            petAdoptionLocked.Show(petShopDisplay);
        }
    }

    public void HidePetAdoption(PetShopDisplay petShopDisplay)
    {
        if (petAdoption)
        {
            petAdoption.Hide(petShopDisplay);
        }

        if (petAdoptionLocked)
        {
            petAdoptionLocked.Hide(petShopDisplay);
        }
    }
}
