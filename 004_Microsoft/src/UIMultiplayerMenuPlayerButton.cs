/*
 * Shows one player slot in the multiplayer pause menu. With a player, it shows the player button
 * and that player's render-texture image; without one, it shows a button that opens the network
 * invite overlay. Set moves the onPlayerSpawned subscription from the old controller to the new
 * one and pulls the current character's image at once, so the image also refreshes when the player
 * respawns. The render-texture camera in use is remembered so it can be released before another is
 * shown.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This is the UIPlayerButton used in the Multiplayer Menu (Pause Menu)
/// </summary>
[DisallowMultipleComponent]
public class UIMultiplayerMenuPlayerButton : UIElement
{
    /// <summary>
    /// Raised with this slot's controller when the player button is clicked; it is not raised while
    /// the slot has no controller.
    /// </summary>
    public System.Action<PlayerController> onPlayerButtonClicked;

    [SerializeField]
    private Button noPlayerButton;

    [SerializeField]
    private Button playerButton;
    [SerializeField]
    private RawImage playerRenderImage;

    private PlayerController playerController;

    /// <summary>
    /// The camera whose texture is on screen. Each Show call made on it here, with this button as
    /// the argument, is paired with a Hide call when the image changes.
    /// </summary>
    private PlayerRenderTextureCamera previousRenderTextureCamera;

    protected override void Awake()
    {
        base.Awake();

        if (noPlayerButton)
        {
            noPlayerButton.onClick.AddListener(NoPlayerButtonClicked);
        }
        if (playerButton)
        {
            playerButton.onClick.AddListener(OnPlayerButtonClicked);
        }
    }

    /// <summary>
    /// Set the PlayerButton to a certain player
    /// </summary>
    /// <param name="playerController"></param>
    public void Set(PlayerController playerController)
    {
        // If any serialized reference is missing, this returns before changing anything, so the
        // subscription and image stay as they were.
        if (!noPlayerButton || !playerButton || !playerRenderImage)
        {
            return;
        }

        if (this.playerController)
        {
            this.playerController.onPlayerSpawned -= OnPlayerSpawned;
        }
        this.playerController = playerController;
        if (this.playerController)
        {
            this.playerController.onPlayerSpawned += OnPlayerSpawned;
        }

        if (playerController)
        {
            noPlayerButton.gameObject.SetActive(false);
            playerButton.gameObject.SetActive(true);

            // Calls the spawn handler directly so the image appears right away. If there is no
            // character yet, the handler returns early and the image updates on the next
            // onPlayerSpawned.
            OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
        }
        else
        {
            noPlayerButton.gameObject.SetActive(true);
            playerButton.gameObject.SetActive(false);

            SetPlayerRenderImage(null);
        }
    }

    private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }
        PlayerRenderTextureCamera textureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        SetPlayerRenderImage(textureCamera);
    }

    private void SetPlayerRenderImage(PlayerRenderTextureCamera textureCamera)
    {
        // The old camera is hidden before the new one is taken. Passing null only releases the old
        // camera and clears the texture.
        if (previousRenderTextureCamera)
        {
            previousRenderTextureCamera.Hide(this);
        }
        previousRenderTextureCamera = textureCamera;
        if (previousRenderTextureCamera)
        {
            previousRenderTextureCamera.Show(this);
        }

        if (previousRenderTextureCamera)
        {
            playerRenderImage.texture = previousRenderTextureCamera.GetRenderTexture();
        }
        else
        {
            playerRenderImage.texture = null;
        }
    }

    private void OnPlayerButtonClicked()
    {
        if (playerController)
        {
            onPlayerButtonClicked?.Invoke(playerController);
        }
    }

    private void NoPlayerButtonClicked()
    {
        HawkNetworking.HawkNetworkManager.DefaultInstance.InviteOverlay();
    }
}
