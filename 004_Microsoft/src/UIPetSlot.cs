/*
 * Shows a pet in a UI slot. Enabling spawns a PetSlotDisplay from the prefab and shows its render
 * texture in the RawImage, and disabling destroys it, so each enable makes a fresh display. SetPet
 * forwards to that display and sets the name label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPetSlot : UIElement
{
    [SerializeField] private RawImage image;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private PetSlotDisplay slotDisplayPrefab;

    private PetSlotDisplay petSlotDisplay;

    protected override void OnEnable()
    {
        base.OnEnable();

        if (slotDisplayPrefab)
        {
            petSlotDisplay = GameObject.Instantiate(slotDisplayPrefab, Vector3.up * 10000f, Quaternion.identity);

            if (image && petSlotDisplay)
            {
                image.texture = petSlotDisplay.GetRenderTexture();
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (petSlotDisplay)
        {
            Destroy(petSlotDisplay.gameObject);
        }
    }

    /// <summary>
    /// Reaches the display only while enabled. A call made while disabled is not replayed on the
    /// next enable.
    /// </summary>
    public void SetPet(PetAssetReference pet, PetData? petData)
    {
        if (petSlotDisplay)
        {
            petSlotDisplay.SetPet(pet, petData);
        }

        if (petData.HasValue && nameText)
        {
            nameText.text = petData.Value.petName;
        }
    }
}
