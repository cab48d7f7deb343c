/*
 * Grid button for one shop prop. Set loads the prop's ShopPropItem asynchronously through
 * Addressables; on success the button shows its icon and can select itself one frame later. A
 * click passes the loaded item and its reference to the prop shop canvas. The load handle is
 * released before each new Set and when the button is destroyed, so at most one handle is held at
 * a time.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using System.Collections;

public class UIPropShopItemButton : UIElement
{
    [SerializeField] private Image itemImage;

    private Button button;

    private AssetReferenceT<ShopPropItem> propItemRef;
    private UIPlayerBasedShopPropCanvas propCanvas;
    /// <summary>
    /// Handle of the current load, released in Set and in OnDestroy.
    /// </summary>
    private AsyncOperationHandle<ShopPropItem> handle;
    private ShopPropItem propItem;

    /// <summary>
    /// When true, the item is selected automatically one frame after its load completes.
    /// </summary>
    private bool bForceSelect;

    protected override void Awake()
    {
        base.Awake();

        button = GetComponent<Button>();

        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    private void OnDestroy()
    {
        if (handle.IsValid())
        {
            Addressables.Release<ShopPropItem>(handle);
        }
    }

    private void OnButtonClicked()
    {
        // A click does nothing while propItem is still null, i.e. before the first load has
        // completed.
        if (propCanvas != null && propItem != null)
        {
            propCanvas.SetSelectedPropItem(propItem, propItemRef);
        }
    }

    public void Set(UIPlayerBasedShopPropCanvas propCanvas, AssetReferenceT<ShopPropItem> propItemRef, bool bForceSelect = false)
    {
        this.bForceSelect = bForceSelect;

        // The previous load is released before another starts, so reusing a button does not keep
        // the old asset loaded.
        if (handle.IsValid())
        {
            Addressables.Release<ShopPropItem>(handle);
        }

        this.propCanvas = propCanvas;
        this.propItemRef = propItemRef;

        // An unset or invalid reference starts no load and leaves the image hidden.
        if (propItemRef != null && propItemRef.RuntimeKeyIsValid())
        {
            handle = Addressables.LoadAssetAsync<ShopPropItem>(propItemRef);
            handle.Completed += Handle_Completed;
        }


        if (itemImage)
        {
            // The icon stays hidden until Handle_Completed has a sprite to show.
            itemImage.enabled = false;
        }
    }

    private void Handle_Completed(AsyncOperationHandle<ShopPropItem> handle)
    {
        // A failed load leaves propItem and the image unchanged.
        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            propItem = handle.Result;

            if (propItem && itemImage)
            {
                itemImage.sprite = propItem.iconSprite;
                // Enabled only when the item has a sprite, via Unity's object-to-bool conversion.
                itemImage.enabled = propItem.iconSprite;
            }

            // StartCoroutine cannot run on an inactive object, so the forced selection is skipped
            // when the button is hidden at load time.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(DoSelectNextFrame());
            }
        }
    }

    public Button GetButton()
    {
        // Fetched here as well, for calls made before Awake has run.
        if (!button)
        {
            button = GetComponent<Button>();
        }

        return button;
    }

    private IEnumerator DoSelectNextFrame()
    {
        yield return null;

        if (bForceSelect)
        {
            OnButtonClicked();
        }
    }
}
