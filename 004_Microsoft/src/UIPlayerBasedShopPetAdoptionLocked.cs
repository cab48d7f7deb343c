/*
 * Locked-pet panel that shows the pet's locked hint sprite and its 3D render, and takes the cursor
 * and blocks gameplay input while open. Its OK button asks the pet shop display to end shopping
 * for this player.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedShopPetAdoptionLocked : UIPlayerBasedElement
{
    [SerializeField] private Button okButton;
    [SerializeField] private Image lockedHintImage;
    [SerializeField] private RawImage pet3DImage;

    private PetShopDisplay petShopDisplay;

    protected override void Awake()
    {
        base.Awake();

        if (okButton)
        {
            okButton.onClick.AddListener(OnOkButtonClicked);
        }
    }

    public void Show(PetShopDisplay petShopDisplay)
    {
        this.petShopDisplay = petShopDisplay;

        // The caller ShowPetAdoption returns early for a missing display before it reaches here.
        PetLocked petLocked = petShopDisplay.GetPetLocked();

        // With no PetLocked data, the hint image keeps its previous sprite.
        if (petLocked && lockedHintImage)
        {
            lockedHintImage.sprite = petLocked.GetLockedHintSprite();
        }

        if (pet3DImage)
        {
            pet3DImage.texture = petShopDisplay.GetRenderTexture();
        }

        Show();
    }

    /// <summary>
    /// The argument is not used.
    /// </summary>
    public void Hide(PetShopDisplay petShopDisplay)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();

        SetCursorVisible(true);
        SetGameplayInputEnabled(false);
    }

    public override void Hide()
    {
        base.Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);
    }

    private void OnOkButtonClicked()
    {
        if (petShopDisplay)
        {
            petShopDisplay.RequestStopShopping(playerController);
        }
    }
}
