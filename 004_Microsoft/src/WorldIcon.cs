/*
 * Shows a sprite icon on the gameplay canvas of each local player it is shown to, and keeps the
 * set of those players so all of them can be cleared on destroy. Show adds the icon at once if the
 * player's UI exists; otherwise it waits for onPlayerBasedUIAssigned. Hide and Remove undo both
 * paths. With bShowByDefault the icon shows itself to every local player, whether already present
 * or assigned later. Sprites can be set directly or loaded through Addressables, and the held load
 * handle is released when replaced or on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public sealed class WorldIcon : MonoBehaviour
{
    /// <summary>
    /// Players the icon was shown to, including those still waiting for their UI.
    /// </summary>
    private HashSet<PlayerController> visiblePlayers = new HashSet<PlayerController>();

    [SerializeField] private Sprite sprite;

    [SerializeField] private bool bShowByDefault;

    /// <summary>
    /// Addressables handle for a loaded sprite; it is default (invalid) when the sprite was set
    /// directly.
    /// </summary>
    private AsyncOperationHandle<Sprite> handle;

    private void Awake()
    {
        ShowByDefault();
    }

    private void ShowByDefault()
    {
        // Covers both existing players and later ones; each is filtered to local players in
        // OnAssignedPlayerController.
        if (bShowByDefault)
        {
            // Subscribe to player assignment
            GameInstance.onAssignedPlayerController += OnAssignedPlayerController;

            // Iterate over existing players
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
        }
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal())
        {
            this.Show(playerController);
        }
    }

    public void Show(PlayerController playerController)
    {
        // Repeated Show calls for the same player are ignored.
        if (this.visiblePlayers.Contains(playerController) || !playerController)
        {
            return;
        }

        if (!playerController.IsLocal())
        {
            Debug.LogError("WorldIcons can only be used on local players");
            return;
        }

        // Added before the UI check, so a player still waiting for its UI is also cleaned up by
        // Remove.
        this.visiblePlayers.Add(playerController);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas canvas = playerBasedUI.GetUIGameplayCanvas();

            if (canvas)
            {
                canvas.AddWorldIcon(this);
            }
        }
        else
        {
            // The UI is not ready yet, so the icon is added once the UI is assigned.
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
        }
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        UIPlayerBasedGameplayCanvas canvas = playerBasedUI.GetUIGameplayCanvas();
        if (canvas)
        {
            canvas.AddWorldIcon(this);
        }
        // Fires once: unsubscribes after adding the icon.
        playerBasedUI.GetPlayerController().onPlayerBasedUIAssigned -= OnPlayerBasedUIAssigned;
    }

    public void Hide(PlayerController playerController)
    {
        if (!playerController.IsLocal())
        {
            Debug.LogError("WorldIcons can only be used on local players");
            return;
        }

        this.visiblePlayers.Remove(playerController);
        Remove(playerController);
    }

    private void Remove(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }
        // Also cancels a pending wait started by Show.
        playerController.onPlayerBasedUIAssigned -= OnPlayerBasedUIAssigned;
        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas canvas = playerBasedUI.GetUIGameplayCanvas();

            if (canvas)
            {
                canvas.RemoveWorldIcon(this);
            }
        }
    }

    private void OnDestroy()
    {
        foreach (PlayerController playerController in visiblePlayers)
        {
            Remove(playerController);
        }

        // Unsubscribe to player assignment
        if(bShowByDefault)
        {
            // Matches the subscription made in ShowByDefault.
            GameInstance.onAssignedPlayerController -= OnAssignedPlayerController; 
        }
        
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
    }

    public void SetSprite(Sprite sprite)
    {
        SetSprite_Internal(sprite, true);
    }

    private void SetSprite_Internal(Sprite sprite, bool bReleaseHandle)
    {
        this.sprite = sprite;

        // A directly set sprite does not come from the handle, so the handle is released and reset
        // to default so it is not released again.
        if (bReleaseHandle)
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
                handle = new AsyncOperationHandle<Sprite>();
            }
        }
    }

    public void SetSprite(AssetReferenceT<Sprite> spriteReference)
    {
        // Releases the previous load before starting a new one.
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
        AsyncOperationHandle<Sprite> newHandle = Addressables.LoadAssetAsync<Sprite>(spriteReference);
        handle = newHandle;
        newHandle.Completed += x => 
        {
            // After a failed load the previous sprite stays. Passing false keeps alive the handle
            // that owns the loaded sprite.
            if(x.Status == AsyncOperationStatus.Succeeded)
            {
                SetSprite_Internal(newHandle.Result, false);
            }
         };
    }   

    public Sprite GetSprite()
    {
        return sprite;
    }
}
