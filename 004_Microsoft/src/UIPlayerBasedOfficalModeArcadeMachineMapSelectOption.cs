/*
 * Shows one map tile: it sets the title, loads a preview texture asynchronously from an
 * addressable reference, and raises onButtonPressed with itself when its button is clicked. Set
 * releases the previously loaded reference before storing the new one, and OnDestroy releases the
 * last one, so a tile keeps at most one loaded image reference.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class UIPlayerBasedOfficalModeArcadeMachineMapSelectOption : MonoBehaviour
{
	[SerializeField]
	private TextMeshProUGUI mapTitle;

	[SerializeField]
	private RawImage mapImage;

	[SerializeField]
	private Button button;

	/// <summary>
	/// The reference that Set most recently stored; ReleaseLoadedImage releases it and then sets it
	/// to null.
	/// </summary>
	private AssetReference loadedImageReference;

	public event Action<UIPlayerBasedOfficalModeArcadeMachineMapSelectOption> onButtonPressed;

	private void Awake()
	{
		if (button)
		{
			button.onClick.AddListener(OnButtonPressed);
		}
	}

	private void OnButtonPressed()
	{
		this.onButtonPressed?.Invoke(this);
	}

	private void ReleaseLoadedImage()
	{
		if (loadedImageReference != null && loadedImageReference.RuntimeKeyIsValid())
		{
			AddressablesManager.ReleaseAssetAsync_Fix(loadedImageReference);
			loadedImageReference = null;
		}
	}

	public void Set(string mapTitleText, AssetReference imageReference)
	{
		ReleaseLoadedImage();
		loadedImageReference = imageReference;
		SetMapTitleText(mapTitleText);
		// An invalid key skips loading, so the image keeps whatever texture it already had.
		if (imageReference.RuntimeKeyIsValid())
		{
			AddressablesManager.LoadAssetAsync_Fix(imageReference, delegate(UnityEngine.Object x)
			{
				// A loaded object that is not a Texture becomes null here and is logged by
				// SetMapImage.
				SetMapImage(x as Texture);
			});
		}
	}

	private void SetMapImage(Texture texture)
	{
		if (!texture)
		{
			Debug.LogError("Texture is null");
		}
		else if (mapImage)
		{
			mapImage.texture = texture;
		}
	}

	private void SetMapTitleText(string text)
	{
		if (mapTitle)
		{
			mapTitle.text = text;
		}
	}

	private void OnDestroy()
	{
		ReleaseLoadedImage();
	}

	public Button GetButton()
	{
		return button;
	}
}
