/*
 * Runs a machine that opens a per-player mod selection canvas when a local player enters its
 * interaction area and removes the canvas on exit. Only the server host may interact. On other
 * clients a separate trigger shows an interaction notification instead. Canvases are created
 * asynchronously through addressables. The per-player dictionary doubles as the record of who is
 * still inside, so a canvas that arrives after its player has left is released at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

/// <summary>
/// Handles downloading mods from steam and loading them into the game.
/// </summary>
public class ModMachine : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger nonServerInteractTrigger = null;
    [SerializeField]
    private ActionEnterExitInteract actionInteract = null;
    [SerializeField]
    private LocalizedString nonServerInteractText = null;
    [SerializeField]
    private AssetReference modMachineCanvasPrefab = null;



    /// <summary>
    /// A dictonar for each player to hold what modmachine canvas instance they are using
    /// </summary>
    private Dictionary<PlayerController, GameObject> modMachineCanvasInstances = new Dictionary<PlayerController, GameObject>();

    #region Unity Functions
    protected override void Awake()
    {
        base.Awake();

        // IsAllowedToInteract is registered as a condition on the enter/exit interaction, which is
        // how clients that are not the server are refused.
        actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
        actionInteract.onPlayerEntered += OnPlayerEntered;
        actionInteract.onPlayerExited += OnPlayerExited;

        nonServerInteractTrigger.onLocalPlayerEnter += OnNonServerLocalPlayerEnter;
        nonServerInteractTrigger.onLocalPlayerExit += OnNonServerLocalPlayerExit;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Releases any canvases still open when the machine is destroyed; entries whose load has
        // not finished hold null and are skipped.
        foreach (KeyValuePair<PlayerController, GameObject> data in modMachineCanvasInstances)
        {
            if (data.Value)
            {
                AddressablesHelper.DestroyRelease(data.Value);
            }
        }
        modMachineCanvasInstances.Clear();
    }
    private void OnPlayerEntered(PlayerController playerController)
    {
        // Only the local player's own controller gets a canvas; remote players entering are
        // ignored.
        if (playerController && playerController.IsLocal())
        {
            OnLocalPlayerEntered(playerController);
        }
    }
    private void OnPlayerExited(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            OnLocalPlayerExited(playerController);
        }
    }
    #endregion

    private void OnLocalPlayerEntered(PlayerController playerController)
    {
        // A present key means a canvas is open or still loading, so entering again does not create
        // a second one.
        if (modMachineCanvasInstances.ContainsKey(playerController))
        {
            return;
        }

        if (modMachineCanvasPrefab.RuntimeKeyIsValid() && playerController)
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                UIPlayerBasedGameplayCanvas uIGameplayCanvas = playerControllerUI.GetPlayerBasedUI().GetUIGameplayCanvas();
                if (uIGameplayCanvas)
                {
                    // A null placeholder goes in before the async create so the callback can tell
                    // the player is still inside; an exit during the load removes it.
                    modMachineCanvasInstances.Add(playerController, null);

                    uIGameplayCanvas.CreateAddressable(modMachineCanvasPrefab, (x) =>
                    {
                        if (x)
                        {
                            // If the player left before loading finished, the key is gone and the
                            // new canvas is released immediately.
                            if (modMachineCanvasInstances.ContainsKey(playerController))
                            {
                                modMachineCanvasInstances[playerController] = x.gameObject;

                                // A loaded element that is not a mod machine canvas stays stored
                                // but is never shown; exiting still releases it.
                                UIPlayerBasedModMachineCanvas modMachineCanvas = x as UIPlayerBasedModMachineCanvas;
                                if (modMachineCanvas)
                                {
                                    x.Show();
                                    // RequestExit is handed to the canvas so it can ask the
                                    // interaction to release the player.
                                    modMachineCanvas.ShowSelectModCanvas(RequestExit);
                                    return;
                                }
                            }
                            else
                            {
                                AddressablesHelper.DestroyRelease(x.gameObject);
                            }
                        }
                    });
                }
            }
        }

    }

    public void RequestExit(PlayerController playerController)
    {
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }
    private void OnLocalPlayerExited(PlayerController playerController)
    {
        if (!modMachineCanvasInstances.ContainsKey(playerController))
        {
            return;
        }

        // Both a loaded canvas and a null placeholder are removed here, so a load still in flight
        // finds no key when it completes.
        if (modMachineCanvasInstances.TryGetValue(playerController, out GameObject gameObject))
        {
            if (gameObject)
            {
                UIElement uIElement = gameObject.GetComponent<UIElement>();
                if (uIElement)
                {
                    uIElement.Hide();
                }
                AddressablesHelper.DestroyRelease(gameObject);
            }

            modMachineCanvasInstances.Remove(playerController);
        }
    }

    private void OnNonServerLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Clients that are not the server only get a notification with nonServerInteractText,
        // since IsAllowedToInteract refuses them.
        if (!this.IsServer())
        {
            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor)
                {
                    playerControllerInteractor.ShowInteractNotification(this, null, nonServerInteractText.GetLocalizedString(), false);
                }
            }
        }
    }
    private void OnNonServerLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        // The Unity null check on this skips the work once the machine has been destroyed.
        if (this && !this.IsServer())
        {
            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor)
                {
                    playerControllerInteractor.HideInteractNotification(this);
                }
            }
        }
    }

    private bool IsAllowedToInteract(PlayerController playerController)
    {
        // Only the server host passes; every other client is refused.
        if (this.IsServer())
        {
            return true;
        }

        return false;
    }
}
