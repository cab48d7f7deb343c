/*
 * Shows a set of Addressables-loaded images only while the selected locale is one of the
 * configured China locales on a non-console platform, and hides them otherwise. The check runs on
 * enable and again on every locale change. On disable, every image is hidden and the handler
 * unsubscribes. Each image tracks its own load, so a sprite is held only while that image is
 * shown.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

[Serializable]
internal class MainMenuChinaQRDataImage
{
	[SerializeField]
	private AssetReferenceT<Sprite> spriteRef;

	[SerializeField]
	private Image image;

	private bool bLoadTriggered;

	private AsyncOperationHandle<Sprite> handle;

	private bool bShow;

	public void Show()
	{
		// A second Show is ignored while the image is already shown or while an earlier load is
		// still pending.
		if (!bLoadTriggered && !bShow)
		{
			bShow = true;
			if (image)
			{
				image.enabled = false;
			}
			bLoadTriggered = true;
			handle = Addressables.LoadAssetAsync<Sprite>(spriteRef);
			handle.Completed += delegate(AsyncOperationHandle<Sprite> x)
			{
				bLoadTriggered = false;
				if (x.Status == AsyncOperationStatus.Succeeded)
				{
					// If Hide ran while the load was pending, the finished load is released here
					// instead of being displayed.
					if (!bShow)
					{
						Addressables.Release(handle);
						handle = default(AsyncOperationHandle<Sprite>);
					}
					else if (image)
					{
						image.sprite = x.Result;
						image.enabled = true;
					}
				}
			};
		}
	}

	public void Hide()
	{
		if (image)
		{
			image.enabled = false;
			image.sprite = null;
		}
		if (bShow)
		{
			bShow = false;
			// A pending load is not released here; its completion handler sees bShow false and
			// releases it.
			if (!bLoadTriggered && handle.IsValid())
			{
				Addressables.Release(handle);
			}
		}
	}
}
public class UIMainMenuChinaQR : MonoBehaviour
{
	[SerializeField]
	private MainMenuChinaQRDataImage[] dataImages;

	[SerializeField]
	private Locale[] chinaLocales;

	private void OnEnable()
	{
		SelectedLocaleChanged(LocalizationSettings.Instance.GetSelectedLocale());
		LocalizationSettings.SelectedLocaleChanged += SelectedLocaleChanged;
	}

	private void OnDisable()
	{
		for (int i = 0; i < dataImages.Length; i++)
		{
			dataImages[i].Hide();
		}
		LocalizationSettings.SelectedLocaleChanged -= SelectedLocaleChanged;
	}

	private void SelectedLocaleChanged(Locale locale)
	{
		bool bChinaLocale = false;
		if (!Application.isConsolePlatform)
		{
			for (int i = 0; i < chinaLocales.Length; i++)
			{
				if (chinaLocales[i] == locale)
				{
					bChinaLocale = true;
					break;
				}
			}
		}
		if (bChinaLocale)
		{
			for (int j = 0; j < dataImages.Length; j++)
			{
				dataImages[j].Show();
			}
			return;
		}
		for (int k = 0; k < dataImages.Length; k++)
		{
			dataImages[k].Hide();
		}
	}
}
