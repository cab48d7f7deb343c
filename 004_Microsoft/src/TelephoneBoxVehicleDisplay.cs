/*
 * Shows one player a rotating preview of their unlocked vehicles and turns their choice into a
 * spawn request. ShowDisplay binds the box and the player, reveals the renderers to that player,
 * points their camera focus here and opens the telephone UI. From then on, NextVehicle,
 * PreviousVehicle, Apply and Cancel drive it. Each selection loads a non-networked copy of the
 * vehicle prefab, freezes its physics, applies the player's saved customisation and parents it to
 * a pivot that spins every frame.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class TelephoneBoxVehicleDisplay : MonoBehaviour
{
    /// <summary>
    /// Degrees per second the pivot spins; 10 gives a full turn every 36 seconds.
    /// </summary>
    private const float DisplayRotationSpeed = 10f;

    [SerializeField]
    private Transform vehiclePivot;
    [SerializeField]
    private CameraFocus cameraFocus;

    private PlayerVisibilityRenderer playerVisibilityRenderer;

    private PlayerController playerController;

    private TelephoneBox telephoneBox;

    /// <summary>
    /// Position in unlockedVehicles; NextVehicle and PreviousVehicle wrap it back into range.
    /// </summary>
    private int currentIndex;

    /// <summary>
    /// The preview now shown; it is replaced and released on every change of selection.
    /// </summary>
    private PlayerVehicle currentVehicle;

    private List<VehicleAssetReference> unlockedVehicles;

    private void Awake()
    {
        playerVisibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        if (playerVisibilityRenderer)
        {
            // Starts hidden, so the display stays unseen until ShowDisplay reveals it for one
            // player.
            playerVisibilityRenderer.HideAll();
        }
    }

    public void ShowDisplay(TelephoneBox telephoneBox, PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        this.telephoneBox = telephoneBox;
        this.playerController = playerController;

        if (playerVisibilityRenderer)
        {
            playerVisibilityRenderer.Show(playerController);
        }

        if (telephoneBox)
        {
            // The unlocked list is taken once per opening, so unlocks gained while the display is
            // open only appear after it is shown again.
            this.unlockedVehicles = telephoneBox.GetUnlockedVehicles(playerController);
        }

        if (playerController)
        {
            // Points this player's own camera focus at the display's focus target.
            playerController.SetOwnerCameraFocus(cameraFocus, true);

            var playerUI = playerController.GetPlayerBasedUI();
            if (playerUI)
            {
                playerUI.GetUIGameplayCanvas()?.ShowTelephone(this);
            }
        }

        // Every opening starts from the first vehicle.
        currentIndex = 0;
        SetVehicleIndex(0);
    }

    public void CloseDisplay(TelephoneBox telephoneBox)
    {
        if (playerController)
        {
            var playerUI = playerController.GetPlayerBasedUI();
            if (playerUI)
            {
                playerUI.GetUIGameplayCanvas()?.HideTelephone();
            }
        }
    }

    private void Update()
    {
        if (vehiclePivot)
        {
            vehiclePivot.Rotate(Vector3.up, DisplayRotationSpeed * Time.deltaTime);
        }

        if (currentVehicle)
        {
            currentVehicle.transform.localPosition = Vector3.zero;
            currentVehicle.transform.localRotation = Quaternion.identity;
        }
    }

    private void SetVehicleIndex(int index)
    {
        // A null list, an out-of-range index or a missing player leaves the current preview
        // unchanged.
        if (unlockedVehicles == null)
        {
            return;
        }

        if (index < 0 || index >= unlockedVehicles.Count)
        {
            return;
        }

        if (!playerController)
        {
            return;
        }

        if (currentVehicle)
        {
            // Releases the old preview at once, so it is not left showing while the new one loads.
            AddressablesHelper.DestroyRelease(currentVehicle.gameObject);
        }

        var vehicleReference = unlockedVehicles[index];
        if (vehicleReference != null)
        {
            // Loading is asynchronous, so the callback may run after later selections or after
            // this display is gone.
            HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(vehicleReference.prefab, (x) =>
            {
                // An earlier load may have finished in the meantime and set currentVehicle, so
                // that one is released here to keep a single preview.
                if (currentVehicle)
                {
                    AddressablesHelper.DestroyRelease(currentVehicle.gameObject);
                }

                currentVehicle = x as PlayerVehicle;
                if (currentVehicle)
                {
                    currentVehicle.transform.parent = vehiclePivot;
                    currentVehicle.transform.localPosition = Vector3.zero;
                    currentVehicle.transform.localRotation = Quaternion.identity;

                    var rigidbodies = currentVehicle.GetComponentsInChildren<Rigidbody>();
                    if (rigidbodies != null)
                    {
                        foreach (Rigidbody rigidbody in rigidbodies)
                        {
                            // Kinematic bodies keep the preview from falling or being pushed while
                            // it sits on the pivot.
                            rigidbody.isKinematic = true;
                        }
                    }

                    // Strips the "(Clone)" suffix Unity adds to instantiated objects, so the name
                    // matches the prefab's name.
                    currentVehicle.name = currentVehicle.name.Replace("(Clone)", "");

                    var vehicleCustomizeBase = currentVehicle.GetVehicleCustomize();
                    if (vehicleCustomizeBase)
                    {
                        var savePlayerPersistentData = playerController.GetPlayerPersistentData();
                        if (savePlayerPersistentData != null)
                        {
                            var playerVehiclesData = savePlayerPersistentData.VehiclesData;
                            if (playerVehiclesData != null)
                            {
                                // Looks up the player's saved entry for this vehicle and imports
                                // its customisation. If any link in the chain is missing, the
                                // preview keeps the prefab's default look.
                                var unlockedVehicleData = playerVehiclesData.GetUnlockedData(currentVehicle);
                                if (unlockedVehicleData != null)
                                {
                                    var vehicleCustomizeData = unlockedVehicleData.CustomizeData;
                                    if (vehicleCustomizeData != null)
                                    {
                                        vehicleCustomizeBase.ImportVehicleCustomizeData(vehicleCustomizeData);
                                    }
                                }
                            }
                        }
                    }
                }

                if (playerVisibilityRenderer)
                {
                    // Baked again after every load, once the new preview is in the hierarchy under
                    // the pivot.
                    playerVisibilityRenderer.Bake();
                }

                // If this display was destroyed before the load finished, the new instance has no
                // owner and is released here.
                if (!this && currentVehicle)
                {
                    AddressablesHelper.DestroyRelease(currentVehicle.gameObject);
                }
            }, Vector3.zero, Quaternion.identity);
        }
    }

    public void Apply()
    {
        // Sends the selected entry; an empty list or an index past the end sends nothing.
        if (telephoneBox && unlockedVehicles != null
            && unlockedVehicles.Count > 0 && unlockedVehicles.Count > currentIndex)
        {
            telephoneBox.ClientSpawnVehicle(unlockedVehicles[currentIndex], playerController);
        }
    }

    public void Cancel()
    {
        if (telephoneBox)
        {
            var interact = telephoneBox.GetActionEnterExitInteract();
            if (interact)
            {
                // Cancel only leaves the box; the resulting driver change then closes the display
                // through TelephoneBox.
                interact.RequestExit(playerController);
            }
        }
    }

    public void NextVehicle()
    {
        if (unlockedVehicles == null)
        {
            return;
        }

        // Wraps forward: with three vehicles, index 2 becomes 0. With an empty list the index ends
        // at 0, and SetVehicleIndex ignores it.
        ++currentIndex;
        if (currentIndex >= unlockedVehicles.Count)
        {
            currentIndex = 0;
        }
        SetVehicleIndex(currentIndex);
    }

    public void PreviousVehicle()
    {
        if (unlockedVehicles == null)
        {
            return;
        }

        // Wraps backward: with three vehicles, index 0 becomes 2.
        --currentIndex;
        if (currentIndex < 0)
        {
            currentIndex = unlockedVehicles.Count - 1;
        }
        SetVehicleIndex(currentIndex);
    }

    public TelephoneBox GetTelephoneBox()
    {
        return telephoneBox;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public bool HasVehicles()
    {
        return unlockedVehicles.Count > 0;
    }
}
