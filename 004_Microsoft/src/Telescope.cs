/*
 * Shows a local player a telescope canvas while they are inside the attached enter/exit
 * interaction. On entry it starts an addressable load of the canvas on the player's effects canvas
 * and records the player with a null placeholder. The load callback swaps in the canvas only if
 * that placeholder is still there. On exit, a loaded canvas is hidden and destroyed and the entry
 * is dropped, so a load still in flight is discarded when it arrives.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class Telescope : HawkNetworkBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract actionInteract;

    [SerializeField]
    private AssetReference telecopeReferenceCanvasPrefab;

    /// <summary>
    /// Canvases per player. A key with a null value means a load is still running, and a key being
    /// present at all stops a second load from starting.
    /// </summary>
    private Dictionary<PlayerController, UIPlayerBasedCanvas> loadedCanvases = new Dictionary<PlayerController, UIPlayerBasedCanvas>();

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (actionInteract != null)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
            actionInteract.onPlayerExited += OnPlayerExited;
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        // Only local players get a canvas, and a player already in the dictionary is skipped,
        // whether their canvas is loaded or still loading.
        if (playerController && playerController.IsLocal() &&
            !loadedCanvases.ContainsKey(playerController))
        {
            var playerUI = playerController.GetPlayerBasedUI();
            if (playerUI)
            {
                var effectsCanvas = playerUI.GetUIEffectsCanvas();
                if (effectsCanvas && telecopeReferenceCanvasPrefab != null && telecopeReferenceCanvasPrefab.RuntimeKeyIsValid())
                {
                    // Reserves the entry before the load starts, so the callback can tell whether
                    // the player is still inside.
                    loadedCanvases.Add(playerController, null);

                    effectsCanvas.CreateAddressable(telecopeReferenceCanvasPrefab, (uiElement) =>
                    {
                        var uiPlayerBasedCanvas = uiElement as UIPlayerBasedCanvas;
                        // If the player exited before the load finished, the key is gone and the
                        // loaded instance is released instead of shown. The same happens if another
                        // load for this player already filled the entry.
                        if (uiPlayerBasedCanvas && loadedCanvases.TryGetValue(playerController, out UIPlayerBasedCanvas existing) && existing == null)
                        {
                            loadedCanvases[playerController] = uiPlayerBasedCanvas;
                            uiPlayerBasedCanvas.Show();
                        }
                        else
                        {
                            Addressables.ReleaseInstance(uiElement.gameObject);
                        }
                    });
                }
            }
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal() &&
            loadedCanvases.TryGetValue(playerController, out UIPlayerBasedCanvas uiPlayerBasedCanvas))
        {
            // A still-loading entry has no canvas yet; removing its key makes the callback release
            // the canvas when it arrives.
            if (uiPlayerBasedCanvas)
            {
                uiPlayerBasedCanvas.Hide();
                Destroy(uiPlayerBasedCanvas.gameObject);
            }
            loadedCanvases.Remove(playerController);
        }
    }
}
