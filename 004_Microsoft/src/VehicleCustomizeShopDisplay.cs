/*
 * Drives the local player's customization view for one shop session. It shows its hidden renderer
 * to that player and makes a non-networked, kinematic copy of their vehicle at the pivot with the
 * same customization. It seats an NPC wearing the driver's clothes, opens the shop UI, locks
 * interaction input and focuses the camera. Colour edits change only the copy. Buy sends the
 * copy's data to the shop and deducts money locally, and Cancel asks the shop to end the session.
 * StopCustomize reverses the camera, input, music and UI changes and destroys the copy. A non-null
 * customizeShop marks a started session.
 */
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class VehicleCustomizeShopDisplay : MonoBehaviour {
    [SerializeField]
    private Transform vehiclePivotTransform;
    [SerializeField]
    private CameraFocus cameraFocus;
    [SerializeField]
    private MusicWorldLocationController worldLocationController;

    /// <summary>
    /// Hidden in Awake so the display stays invisible until StartCustomize shows it to one player.
    /// </summary>
    private PlayerVisibilityRenderer visibilityRenderer;

    private IVehicleCustomizeShop customizeShop;
    private PlayerController playerController;
    private PlayerVehicle orignalVehicle;
    private PlayerVehicle fakeVehicle;

    /// <summary>
    /// Set by the first successful Buy so repeated presses do not send further requests or charge
    /// again; nothing in this class resets it.
    /// </summary>
    private bool bBroughtRequest;

    void Awake() {
        this.visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        if (this.visibilityRenderer) {
            this.visibilityRenderer.HideAll();
        }
    }

    /// <summary>
    /// Ignored if already started. Input lock and camera focus apply right away. The vehicle copy,
    /// its driver and the shop UI only appear once the async spawn callback runs.
    /// </summary>
    public void StartCustomize(IVehicleCustomizeShop customizeShop, PlayerController playerController, PlayerVehicle orignalVehicle) {
        if (this.customizeShop != null) {
            return;
        }

        this.customizeShop = customizeShop;
        this.playerController = playerController;
        this.orignalVehicle = orignalVehicle;

        UnitySingleton<MusicManager>.Instance.InsideWorldLocation(this.worldLocationController);

        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
        if (gameplayCamera) {
            gameplayCamera.DisableActiveRoom(this);
        }

        if (visibilityRenderer) {
            visibilityRenderer.Show(playerController);
        }

        if (orignalVehicle) {
            PlayerVehicleCustomizeBase orignalCustomize = orignalVehicle.GetVehicleCustomize();
            if (orignalCustomize) {
                var assetId = orignalVehicle.GetAssetId();

                // In the callback, the copy is parented under the renderer and baked so it is
                // drawn. Its rigidbodies are made kinematic so physics cannot move it, and the
                // original's customization is imported. SyncTransforms pushes the new transforms
                // to physics before the driver is seated.
                HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(assetId, (x) => {
                    fakeVehicle = x as PlayerVehicle;
                    if (fakeVehicle) {
                        if (visibilityRenderer) {
                            fakeVehicle.transform.parent = visibilityRenderer.transform;
                            visibilityRenderer.Bake();
                        }

                        foreach (Rigidbody rb in fakeVehicle.GetComponentsInChildren<Rigidbody>()) {
                            rb.isKinematic = true;
                        }

                        PlayerVehicleCustomizeBase playerVehicleCustomize = fakeVehicle.GetVehicleCustomize();
                        if (playerVehicleCustomize) {
                            playerVehicleCustomize.ImportVehicleCustomizeData(orignalCustomize.ExportVehicleCustomizeData());
                        }

                        Physics.SyncTransforms();

                        // The original is checked again because it may be gone by the time the
                        // spawn completes.
                        if (orignalVehicle)
                        {
                            SpawnDriver(orignalVehicle, fakeVehicle);
                        }
                    }

                    if (playerController)
                    {
                        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                        if (playerBasedUI)
                        {
                            UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                            if (uiGameplayCanvas)
                            {
                                UIPlayerBasedGameplayShopCanvas uiShopCanvas = uiGameplayCanvas.GetShopCanvas();
                                if (uiShopCanvas)
                                {
                                    uiShopCanvas.ShowVehicleCustomizeCanvas(this);
                                }
                            }
                        }
                    }
                }, vehiclePivotTransform.position, vehiclePivotTransform.rotation);
            }
        }

        if (playerController) {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.SetInteratorInputEnabled(false);
                playerControllerInteractor.LockInputEnabled(this);
            }

            playerController.SetOwnerCameraFocus(cameraFocus);
        }
    }

    /// <summary>
    /// Puts an NPC in seat 0 of the copy, with the original driver's seat animation and clothes.
    /// Every link in the chain must exist: the default NPC prefab, vehicle info, driver, character
    /// and customize component. The bake runs either way so the renderer picks up whatever was
    /// added.
    /// </summary>
    private void SpawnDriver(PlayerVehicle orignalVehicle, PlayerVehicle fakeVehicle) {
        ActionEnterExitInteract driverSeatOrignal = orignalVehicle.GetActionEnterExitInteract();
        ActionEnterExitInteract driverSeatFake = fakeVehicle.GetActionEnterExitInteract();

        PlayerNPCVehicle playerNPCVehicleDefaultPrefab = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerNPCVehiclePrefab();
        if (playerNPCVehicleDefaultPrefab) {
            VehicleInfo vehicleInfo = driverSeatOrignal.GetVehicleInfo();
            if (vehicleInfo != null) {
                PlayerController driverController = vehicleInfo.GetDriverController();
                if (driverController) {
                    PlayerCharacter playerCharacter = driverController.GetPlayerCharacter();
                    if (playerCharacter) {
                        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                        if (characterCustomize) {
                            PlayerSeat seat = driverSeatFake.GetSeat(0);
                            PlayerNPCVehicle playerNPCVehicle = GameObject.Instantiate(playerNPCVehicleDefaultPrefab, seat.transform);
                            if (playerNPCVehicle) {
                                playerNPCVehicle.PlaceOnSeat(seat);

                                PlayerNPCController playerNPCController = playerNPCVehicle.GetComponent<PlayerNPCController>();
                                if (playerNPCController) {
                                    NPCAnimation animation = new NPCAnimation();
                                    animation.Set(seat);
                                    playerNPCController.SetAnimation(animation, true);
                                }

                                CharacterCustomize characterCustomizeNPC = playerNPCVehicle.GetComponent<CharacterCustomize>();
                                if (characterCustomizeNPC) {
                                    characterCustomizeNPC.SetClothesData(characterCustomize.GetClothesData());
                                }
                            }
                        }
                    }
                }
            }
        }

        if (visibilityRenderer) {
            visibilityRenderer.Bake();
        }
    }

    /// <summary>
    /// Ignored if the session never started; otherwise it undoes what StartCustomize set up.
    /// </summary>
    public void StopCustomize(IVehicleCustomizeShop vehicleCustomizeShop, PlayerController playerController, PlayerVehicle playerVehicle) {
        if (customizeShop == null) {
            return;
        }

        if (UnitySingleton<MusicManager>.InstanceExists) {
            UnitySingleton<MusicManager>.GetRawInstance().OutsideWorldLocation(this.worldLocationController);
        }

        if (fakeVehicle) {
            Destroy(fakeVehicle.gameObject);
        }

        if (playerController) {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera) {
                gameplayCamera.EnableActiveRoom(this);
            }

            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.UnlockInputEnabled(this);
                playerControllerInteractor.SetInteratorInputEnabled(true);
            }

            playerController.SetOwnerCameraFocusPrevious();

            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI) {
                UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiGameplayCanvas) {
                    UIPlayerBasedGameplayShopCanvas uiShopCanvas = uiGameplayCanvas.GetShopCanvas();
                    if (uiShopCanvas) {
                        uiShopCanvas.HideVehicleCustomizeCanvas(this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Needs an active shop and a copy, and the player must be able to afford the cost. Only the
    /// first request goes out. The unlocker update and money change happen on this client at once.
    /// For example, with cost 50 UpdateMoney receives -50. When the player cannot afford it, the
    /// not-enough-money prompt is shown instead.
    /// </summary>
    public void Buy(PlayerController playerController) {
        if (customizeShop != null && fakeVehicle) {
            if (CanAfford(playerController)) {
                if (bBroughtRequest == true) {
                    return;
                }
                bBroughtRequest = true;

                PlayerVehicleCustomizeBase playerVehicleCustomize = fakeVehicle.GetVehicleCustomize();
                if (playerVehicleCustomize) {
                    VehicleCustomizeDataBase vehicleCustomizeData = playerVehicleCustomize.ExportVehicleCustomizeData();
                    if (vehicleCustomizeData != null) {
                        customizeShop.RequestBuy(playerController, vehicleCustomizeData);
                    }
                }

                PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                if (playerControllerUnlocker) {
                    playerControllerUnlocker.UpdateVehicleCustomizeData(fakeVehicle);
                }

                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                if (playerControllerEmployment) {
                    playerControllerEmployment.UpdateMoney(-GetCost());
                }
            } else {
                playerController.GetPlayerBasedUI().GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
            }
        }
    }

    public void Cancel(PlayerController playerController) {
        if (customizeShop != null) {
            customizeShop.RequestCancel(playerController);
        }
    }

    /// <summary>
    /// For example, 40 money against a cost of 50 gives -10, which returns false. Exactly 50 gives
    /// 0, which returns true.
    /// </summary>
    public bool CanAfford(PlayerController playerController) {
        if (!playerController) {
            return false;
        }

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (!playerControllerEmployment) {
            return false;
        }

        int dif = playerControllerEmployment.GetLocalMoney() - this.customizeShop.GetCost();
        return dif >= 0;
    }

    /// <summary>
    /// Returns 0 before StartCustomize has set a shop.
    /// </summary>
    public int GetCost() {
        if (customizeShop == null) {
            return 0;
        }
        return customizeShop.GetCost();
    }

    /// <summary>
    /// Only works when the copy's customize component is the colour type; otherwise nothing
    /// changes.
    /// </summary>
    public void SetColour(Color color) {
        if (fakeVehicle) {
            PlayerVehicleCustomizeColour playerVehicleCustomizeColour = fakeVehicle.GetVehicleCustomize() as PlayerVehicleCustomizeColour;
            if (playerVehicleCustomizeColour) {
                playerVehicleCustomizeColour.SetPrimaryColour(color);
            }
        }
    }

    /// <summary>
    /// Falls back to white when there is no copy or no colour component.
    /// </summary>
    public Color GetColour() {
        if (fakeVehicle) {
            PlayerVehicleCustomizeColour playerVehicleCustomizeColour = fakeVehicle.GetVehicleCustomize() as PlayerVehicleCustomizeColour;
            if (playerVehicleCustomizeColour) {
                return playerVehicleCustomizeColour.GetPrimaryColour();
            }
        }

        return Color.white;
    }

    /// <summary>
    /// Draws a unit cube raised half a unit so it sits on top of the pivot.
    /// </summary>
    void OnDrawGizmos() {
        if (vehiclePivotTransform) {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireCube(vehiclePivotTransform.position + (Vector3.up * 0.5f), Vector3.one);
        }
    }
}
