/*
 * Icon button for sandbox menus: holds a click callback and the owning player, and loads its icon
 * from an Addressables asset reference. Set may be called repeatedly; each call releases the
 * reference held before it, and OnDestroy releases the last one, so loaded icons are released when
 * the button is reassigned or destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

/// <summary>
/// Menu item action, given the player who pressed the button.
/// </summary>
public delegate void SandboxMenuItemCallback(PlayerController playerController);

public class UIPlayerBasedSandBoxIconMenuButton : UIElement
{
    [SerializeField] private RawImage iconImageRaw = null;
    [SerializeField] private Image iconImage = null;

    private Button button = null;
    private SandboxMenuItemCallback callback = null;
    private PlayerController playerController = null;
    private AssetReference textureReference = null;

    protected override void Awake()
    {
        base.Awake();

        button = GetComponent<Button>();
        button.onClick.AddListener(OnButtonClicked);
    }

    public void Set(AssetReference textureReference, SandboxMenuItemCallback callback, PlayerController playerController)
    {
        if (this.textureReference != null)
        {
            AddressablesManager.ReleaseAssetAsync_Fix(this.textureReference);
        }

        this.callback = callback;
        this.playerController = playerController;
        this.textureReference = textureReference;

        // The raw image is shown by default and the sprite image hidden until the loaded asset's
        // type is known.
        if (iconImage)
        {
            iconImage.gameObject.SetActive(false);
        }

        if (iconImageRaw)
        {
            iconImageRaw.gameObject.SetActive(true);
        }

        if (textureReference.RuntimeKeyIsValid())
        {
            // An asset not yet loaded is requested, and the icon is applied only if loading
            // succeeds; an already loaded asset is applied at once.
            if (textureReference.Asset == null)
            {
                textureReference.LoadAssetAsync<UnityEngine.Object>().Completed += (x) =>
                {
                    if (x.Status == AsyncOperationStatus.Succeeded)
                    {
                        OnImageLoaded(x.Result);
                    }
                };
            }
            else
            {
                OnImageLoaded(textureReference.Asset);
            }
        }
    }

    private void OnImageLoaded(UnityEngine.Object asset)
    {
        // A Texture fills the raw image and a Sprite fills the sprite image; the image whose cast
        // fails gets null and is hidden through Unity's object-to-bool conversion.
        Texture texture = asset as Texture;
        if (iconImageRaw)
        {
            iconImageRaw.texture = texture;
            iconImageRaw.gameObject.SetActive(texture);
        }

        Sprite sprite = asset as Sprite;
        if (iconImage)
        {
            iconImage.sprite = sprite;
            iconImage.gameObject.SetActive(sprite);
        }
    }

    private void OnButtonClicked()
    {
        // Clicks are ignored until Set has supplied a player.
        if (playerController != null)
        {
            callback?.Invoke(playerController);
        }
    }

    private void OnDestroy()
    {
        if (textureReference != null)
        {
            AddressablesManager.ReleaseAssetAsync_Fix(textureReference);
            textureReference = null;
        }
    }
}
