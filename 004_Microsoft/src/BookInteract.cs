/*
 * Opens a book when players enter the linked ActionEnterExitInteract and, for the local player,
 * shows a book canvas on that player's gameplay UI after a 1.5 second delay. delayUI holds the
 * pending delay coroutine for each player and keeps the entry until the Addressable canvas has
 * loaded; the canvas then moves to spawnedUI. Leaving stops any pending spawn and hides and
 * releases a shown canvas. The world book closes only once no controller is left inside.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class BookInteract : HawkNetworkBehaviour
{
    [SerializeField]
    private AssetReference bookCanvasPrefab;
    [SerializeField]
    private Animator bookWorldAnimator;
    /// <summary>
    /// Canvases currently shown, keyed by player; created on the first local entry, together with
    /// delayUI.
    /// </summary>
    private Dictionary<PlayerController, GameObject> spawnedUI;
    private Dictionary<PlayerController, Coroutine> delayUI;
    private ActionEnterExitInteract actionEnter;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionEnter = GetComponent<ActionEnterExitInteract>();
        actionEnter.onPlayerEntered += OnPlayerEntered;
        actionEnter.onPlayerExited += OnPlayerExited;
        actionEnter.isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Canvases still shown when the book is destroyed are hidden and released here.
        if(spawnedUI != null)
        {
            foreach(KeyValuePair<PlayerController, GameObject> keyValue in spawnedUI)
            {
                if(keyValue.Value)
                {
                    UIElement uiElement = keyValue.Value.GetComponent<UIElement>();
                    if(uiElement)
                    {
                        uiElement.Hide();
                    }
                    Addressables.ReleaseInstance(keyValue.Value);
                }
            }
        }
    }
    private void OnPlayerEntered(PlayerController controller)
    {
        if(!controller) { return; }
        if (controller.IsLocal())
        {
            if (spawnedUI == null) { spawnedUI = new Dictionary<PlayerController, GameObject>(); }
            if (delayUI == null) { delayUI = new Dictionary<PlayerController, Coroutine>(); }
            // A second enter while a spawn is pending is ignored, so each player gets at most one
            // canvas request.
            if(!delayUI.ContainsKey(controller))
            {
                Coroutine coroutine = StartCoroutine(DelaySpawnBook(controller));
                delayUI.Add(controller, coroutine);
            }
        }
        // The world animator opens for remote players too; only the canvas is local.
        if(bookWorldAnimator) {
            bookWorldAnimator.SetBool("bOpen", true);
        }
    }
    private IEnumerator DelaySpawnBook(PlayerController controller)
    {
        yield return new WaitForSeconds(1.5f);
        // Keeps this coroutine's own entry so the load callback can tell whether the player left
        // and came back meanwhile. A re-entry stores a new coroutine, so current differs from own
        // and the stale canvas is released.
        Coroutine own = delayUI[controller];
        PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGameplayCanvas)
            {
                uiGameplayCanvas.CreateAddressable(bookCanvasPrefab, x =>
                {
                    // The callback runs once the Addressable loads; if the player exited during
                    // loading, delayUI no longer holds this entry and the canvas is released.
                    if (!delayUI.TryGetValue(controller, out Coroutine current) || current != own)
                    {
                        AddressablesHelper.DestroyRelease(x.gameObject);
                        return;
                    }
                    delayUI.Remove(controller);
                    spawnedUI.Add(controller, x.gameObject);
                    x.Show();
                });
                // Returns without removing the delayUI entry; the load callback removes it.
                yield break;
            }
        }
        // Runs only when no load was requested; otherwise delayUI tracks the player until the
        // canvas has loaded.
        delayUI.Remove(controller);
    }
    private void OnPlayerExited(PlayerController controller)
    {
        // spawnedUI stays null until a local player has entered, and delayUI is created at the
        // same time, so the delayUI lookup below needs no null check of its own.
        if (spawnedUI != null)
        {
            if (delayUI.TryGetValue(controller, out Coroutine coroutine))
            {
                // Stopping the coroutine only matters during the 1.5 second wait. Once the load
                // has been requested, removing the entry is what makes the callback discard the
                // canvas.
                StopCoroutine(coroutine);
                delayUI.Remove(controller);
            }
            if (spawnedUI.TryGetValue(controller, out GameObject gameObject))
            {
                if (gameObject)
                {
                    UIElement uiElement = gameObject.GetComponent<UIElement>();
                    if (uiElement)
                    {
                        uiElement.Hide();
                    }
                    AddressablesHelper.DestroyRelease(gameObject);
                }
                spawnedUI.Remove(controller);
            }
        }
        // The controller count keeps the book open while another player is still inside.
        if (bookWorldAnimator && actionEnter.GetControllersInVehicleCount() == 0) {
            bookWorldAnimator.SetBool("bOpen", false);
        }
    }
    /// <summary>
    /// Override to restrict who may enter; the base accepts every player.
    /// </summary>
    protected virtual bool IsAllowedToInteract(PlayerController playerController) { return true; }
}
