/*
 * Lets a local player buy a pet here while they are the driver of the ActionEnterExitInteract.
 * When the driver changes, the old driver's PetShopDisplay preview is stopped and destroyed, and
 * the new driver gets one, kept in displays keyed by player. The display's UI calls back into
 * PurchasePet, which checks money and asks for confirmation if the chosen slot already holds a
 * pet. PurchasePet_Internal then charges the cost, fills and activates the slot, and asks the
 * interact component to release the player. Cost, description and the pet prefab all come from
 * petShopData.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using static PlayerControllerPet;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class PetShop : HawkNetworkBehaviour
{
    /// <summary>
    /// Source of cost, description and pet prefab; when unassigned, cost reads as 0, so IsFree and
    /// CanAfford return true, while PurchasePet and StartShopping do nothing.
    /// </summary>
    [SerializeField] private ShopPetData petShopData;
    [SerializeField] private PetShopDisplay displayPrefab;

    ActionEnterExitInteract actionInteract;

    /// <summary>
    /// One live preview per shopping player; StartShopping refuses a second entry, and StopShopping
    /// and OnDestroy remove entries.
    /// </summary>
    Dictionary<PlayerController, PetShopDisplay> displays = new();

    protected override void Awake()
    {
        base.Awake();

        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            // Driver changes are the only path into StartShopping and StopShopping.
            actionInteract.onDriverChanged += OnDriverChanged;
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb)
        {
            // Forced on whenever the component is validated in the editor, so the shop body is not
            // moved by physics.
            rb.isKinematic = true;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Each remaining display is stopped first so it can hide the player's adoption canvas,
        // then its GameObject, with the pet parented under it, is destroyed.
        foreach (var val in displays)
        {
            if (val.Value)
            {
                val.Value.StopPetDisplay(val.Key);

                Destroy(val.Value.gameObject);
            }
        }
        displays.Clear();
    }

    void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // The previous driver is released before the new one starts, so a change to the same local
        // player destroys the old preview and creates a fresh one.
        if (previousDriver)
        {
            StopShopping(previousDriver);
        }

        if (currentDriver)
        {
            StartShopping(currentDriver);
        }
    }

    public void PurchasePet(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        if (!petShopData)
        {
            return;
        }

        if (playerController && playerController.IsLocal() && petShopData)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
                if (playerControllerPet)
                {
                    int currencyAmount = playerControllerEmployment.GetLocalMoney();

                    // With a cost of 50, money of 60 passes (60 - 50 = 10) and money of 40 fails
                    // (-10); a free pet skips the money check entirely.
                    if (IsFree() || currencyAmount - GetPetCost() >= 0)
                    {
                        PetData? existingPetData = playerControllerPet.GetPetInSlot(petSlotIndex);
                        // A slot counts as occupied only when it returns a value whose guid is not
                        // Guid.Empty; then the purchase waits for the Yes button, No just closes
                        // the prompt, and without a prompt canvas nothing happens.
                        if (existingPetData.HasValue && existingPetData.Value.guid != Guid.Empty)
                        {
                            // Display Confirm UI

                            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                            if (playerBasedUI && playerBasedUI.GetUIPromptCanvas())
                            {
                                string title = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Pet_ReplacePet_Title");
                                string description = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Pet_ReplacePet_Desc");

                                playerBasedUI.GetUIPromptCanvas().ShowPrompt(title, description, new PromptButtonAction(UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Yes"), () => { PurchasePet_Internal(playerController, petData, petSlotIndex); }), new PromptButtonAction(UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_No"), null));
                            }
                        }
                        else
                        {
                            // Set Pet

                            PurchasePet_Internal(playerController, petData, petSlotIndex);
                        }
                    }
                }
            }
        }
    }

    void PurchasePet_Internal(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        // The guid in the pet data is overwritten with the asset's guid before the data is stored
        // in the slot.
        PetAssetReference petAssetReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petShopData.GetPetPrefab());
        if (petAssetReference != null)
        {
            petData.guid = petAssetReference.GetGuid();

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
                if (playerControllerPet)
                {
                    if (!IsFree())
                    {
                        // The cost is subtracted by passing its negative to UpdateMoney;
                        // affordability was checked in PurchasePet.
                        playerControllerEmployment.UpdateMoney(-GetPetCost());
                    }

                    playerControllerPet.SetPetSlot(petSlotIndex, petAssetReference, petData);
                    playerControllerPet.SetActivePet(petSlotIndex);
                }
            }
        }

        // Runs even when the prefab lookup fails, so the player is asked to leave the shop either
        // way.
        RequestStopShopping(playerController);
    }

    void StartShopping(PlayerController playerController)
    {
        if (playerController == null || !playerController.IsLocal() || !displayPrefab || !petShopData)
        {
            return;
        }

        if (displays.ContainsKey(playerController))
        {
            return;
        }

        // The preview is placed at a fixed point high above the origin and draws through its own
        // camera into a render texture exposed by GetRenderTexture.
        PetShopDisplay petShopDisplay = Instantiate(displayPrefab, new Vector3(0, 10000, 0), Quaternion.identity);
        if (petShopDisplay)
        {
            petShopDisplay.StartPetDisplay(playerController, this, petShopData.GetPetPrefab());
            displays.Add(playerController, petShopDisplay);
        }
    }

    void StopShopping(PlayerController playerController)
    {
        if (playerController == null || !playerController.IsLocal())
        {
            return;
        }

        PetShopDisplay petShopDisplay;
        if (displays.TryGetValue(playerController, out petShopDisplay))
        {
            if (petShopDisplay)
            {
                petShopDisplay.StopPetDisplay(playerController);

                Destroy(petShopDisplay.gameObject);
            }

            // The entry is removed even when the display object was already destroyed, so a later
            // StartShopping can create a new one.
            displays.Remove(playerController);
        }
    }

    public void RequestStopShopping(PlayerController playerController)
    {
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public int GetPetCost()
    {
        if (petShopData != null)
        {
            return petShopData.GetCost();
        }

        return 0;
    }

    public string GetPetDescription()
    {
        if (petShopData != null)
        {
            return petShopData.GetDescription();
        }

        return "Unknown";
    }

    public bool IsFree()
    {
        return GetPetCost() == 0;
    }

    /// <summary>
    /// Uses the same rule as PurchasePet, money minus cost must be at least 0, but without
    /// requiring a local player.
    /// </summary>
    public bool CanAfford(PlayerController playerController)
    {
        if (IsFree())
        {
            return true;
        }

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            if (playerControllerEmployment.GetLocalMoney() - GetPetCost() >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
