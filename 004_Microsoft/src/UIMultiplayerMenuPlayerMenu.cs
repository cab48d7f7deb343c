/*
 * Detail panel for one player in the multiplayer menu, showing the player's name, a live
 * render-texture image and, in some cases, a kick button. Show records the selected UI object,
 * sets the kick button's visibility, subscribes to the player's onPlayerSpawned and shows the
 * current character image. Hide restores the selection, releases the render camera and drops the
 * controller. While enabled, the panel listens to GameInstance.onUnassignedPlayerController and
 * closes when its player is unassigned; the kick button asks the server to kick the player and
 * then closes the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player menu that's shown when iterating over the players in the Multiplayer menu
/// </summary>
public class UIMultiplayerMenuPlayerMenu : UIElement
{
    [SerializeField]
    private TextMeshProUGUI playerNameText;
    [SerializeField]
    private Button kickButton;
    [SerializeField]
    private Button backButton;

    [SerializeField]
    private RawImage playerImage;


    private PlayerController playerController;

    /// <summary>
    /// Saved on Show and restored on Hide, so focus goes back to whatever was selected before this
    /// panel opened.
    /// </summary>
    private GameObject previousSelected;

    protected override void Awake()
    {
        base.Awake();

        if (kickButton)
        {
            kickButton.onClick.AddListener(OnKickButtonClicked);
        }
        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        GameInstance.onUnassignedPlayerController += OnPlayerControllerDisconnected;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        GameInstance.onUnassignedPlayerController -= OnPlayerControllerDisconnected;
    }

    public void Show(PlayerController playerController)
    {
        // A second Show while the panel is open is ignored, so previousSelected keeps the element
        // saved by the first call.
        if (IsShowing())
        {
            return;
        }
        previousSelected = GetSelected();

        // When no controller is passed, the kick button's visibility is left as it was.
        if (kickButton && playerController)
        {
            // Player's can't kick themselves, only other players kicking this player
            if ((!playerController.IsLocal()) && playerController.networkObject.IsServer()
                || (playerController.IsLocal() && playerController.IsSplitscreenPlayer()))
            {
                // Show kick button to the host
                kickButton.gameObject.SetActive(true);
            }
            else
            {
                // Reached for the local player who is not splitscreen, and for remote players when
                // this side is not the server.
                kickButton.gameObject.SetActive(false);
            }
        }

        Show();

        if (playerController)
        {
            playerController.onPlayerSpawned -= OnPlayerSpawned;
        }
        this.playerController = playerController;
        if (playerController)
        {
            playerController.onPlayerSpawned += OnPlayerSpawned;
            OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
        }

        if (playerNameText)
        {
            playerNameText.text = playerController.GetPlayerName();
        }
    }

    public override void Hide()
    {
        base.Hide();

        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }

        if (playerController)
        {
            // This must run before playerController is cleared, because the camera is found
            // through the controller's current character.
            OnPlayerDestroy(playerController, playerController.GetPlayerCharacter());
            playerController.onPlayerSpawned -= OnPlayerSpawned;
            playerController = null;
        }
    }

    /// <summary>
    /// When the player's back button is clicked
    /// </summary>
    private void OnBackButtonClicked()
    {
        Hide();
    }

    /// <summary>
    /// When the player's kick button is clicked
    /// </summary>
    private void OnKickButtonClicked()
    {
        if (playerController)
        {
            // The kick goes through the controller's server call; the panel closes whether or not
            // a controller is set.
            playerController.ServerKick();
        }
        Hide();
    }

    private void OnPlayerRenderTextureCameraShow(PlayerRenderTextureCamera textureCamera)
    {
        if (textureCamera)
        {
            if (playerImage)
            {
                playerImage.texture = textureCamera.GetRenderTexture();
            }
            // Tells the camera this panel is using it; OnPlayerRenderTextureCameraHide makes the
            // matching Hide call with the same argument.
            textureCamera.Show(this);
        }
    }

    private void OnPlayerRenderTextureCameraHide(PlayerRenderTextureCamera textureCamera)
    {
        if (textureCamera)
        {
            textureCamera.Hide(this);
        }
    }

    private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }
        PlayerRenderTextureCamera textureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        if (textureCamera)
        {
            OnPlayerRenderTextureCameraShow(textureCamera);
        }
    }

    private void OnPlayerDestroy(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }
        PlayerRenderTextureCamera textureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        if (textureCamera)
        {
            OnPlayerRenderTextureCameraHide(textureCamera);
        }
    }

    private void OnPlayerControllerDisconnected(PlayerController playerController)
    {
        // The panel closes only when the unassigned controller is the one it shows; other players
        // leaving do not affect it.
        if (this.playerController == playerController)
        {
            Hide();
        }
    }
}
