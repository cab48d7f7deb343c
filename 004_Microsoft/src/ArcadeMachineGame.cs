using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Base of an arcade cabinet's game. When a local player sits down at the cabinet (its
/// enter/exit interaction gets that player as driver), the game starts for that player: the
/// cabinet's camera renders into a texture shown on the player's arcade screen, and GetPlayer
/// gives the seated player's Rewired player for the game's input. Standing up ends the game.
/// </summary>
public abstract class ArcadeMachineGame : MonoBehaviour
{
    [SerializeField] private ActionEnterExitInteract actionInteract;
    [SerializeField] private Camera arcadeCamera;
    [SerializeField] private AssetReference arcadeCanvasPrefab;
    [SerializeField] private int screenWidth = 512;
    [SerializeField] private int screenHeight = 512;

    private PlayerController playerController;
    private Player player;
    private UIPlayerBasedArcadeMachineCanvas arcadeCanvas;
    private RenderTexture screenTexture;
    private bool bPlaying;

    protected virtual void Awake()
    {
        if (!actionInteract)
        {
            actionInteract = GetComponentInParent<ActionEnterExitInteract>();
        }
        if (actionInteract)
        {
            actionInteract.onDriverChanged += OnDriverChanged;
        }

        ArcadeAwake();
    }

    protected virtual void OnDestroy()
    {
        if (actionInteract)
        {
            actionInteract.onDriverChanged -= OnDriverChanged;
        }
        StopGame();
        if (screenTexture)
        {
            screenTexture.Release();
            Destroy(screenTexture);
        }
    }

    /// <summary>
    /// The cabinet's own set up, run once when it wakes.
    /// </summary>
    protected virtual void ArcadeAwake()
    {
    }

    /// <summary>
    /// A player has sat down: the game begins.
    /// </summary>
    protected abstract void OnStartGame();

    /// <summary>
    /// The player has left: the game is torn down.
    /// </summary>
    protected abstract void OnDestroyGame();

    /// <summary>
    /// The Rewired player of the player seated at the cabinet, or null when nobody is playing.
    /// </summary>
    public Player GetPlayer()
    {
        return player;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (previousDriver && previousDriver == playerController)
        {
            StopGame();
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            StartGame(currentDriver);
        }
    }

    /// <summary>
    /// Starts the game for a local player.
    /// </summary>
    private void StartGame(PlayerController playerController)
    {
        if (!playerController || bPlaying)
        {
            return;
        }

        this.playerController = playerController;
        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        player = inputManager ? inputManager.GetRewiredPlayer() : null;
        bPlaying = true;

        ShowScreen();
        OnStartGame();
    }

    /// <summary>
    /// Ends the game of the seated player (if any).
    /// </summary>
    private void StopGame()
    {
        if (!bPlaying)
        {
            return;
        }

        bPlaying = false;
        OnDestroyGame();
        HideScreen();
        player = null;
        playerController = null;
    }

    private void ShowScreen()
    {
        if (arcadeCamera)
        {
            if (!screenTexture)
            {
                screenTexture = new RenderTexture(screenWidth, screenHeight, 16);
            }
            arcadeCamera.targetTexture = screenTexture;
            arcadeCamera.enabled = true;
        }

        PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
        if (playerControllerUI && arcadeCanvasPrefab != null && arcadeCanvasPrefab.RuntimeKeyIsValid())
        {
            PlayerController screenController = playerController;
            playerControllerUI.CreateUIOnGameplayCanvas(arcadeCanvasPrefab, (UIElement x) =>
            {
                UIPlayerBasedArcadeMachineCanvas canvas = x as UIPlayerBasedArcadeMachineCanvas;
                if (!canvas)
                {
                    return;
                }
                // The player may have left while the screen was loading.
                if (!bPlaying || screenController != playerController)
                {
                    AddressablesHelper.DestroyRelease(canvas.gameObject);
                    return;
                }
                arcadeCanvas = canvas;
                arcadeCanvas.SetTextureDisplay(screenTexture);
                arcadeCanvas.Show();
            });
        }
    }

    private void HideScreen()
    {
        if (arcadeCamera)
        {
            arcadeCamera.enabled = false;
            arcadeCamera.targetTexture = null;
        }
        if (arcadeCanvas)
        {
            arcadeCanvas.Hide();
            AddressablesHelper.DestroyRelease(arcadeCanvas.gameObject);
            arcadeCanvas = null;
        }
    }
}
