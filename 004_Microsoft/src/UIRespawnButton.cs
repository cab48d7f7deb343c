/*
 * Respawn-prompt button component whose only job is swapping its background sprite; a null sprite
 * or a missing image leaves the current sprite in place.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIRespawnButton : MonoBehaviour
{
	[SerializeField] private Image backgroundImage;

	public void SetBackgroundSprite(Sprite backgroundSprite)
	{
		if (backgroundImage && backgroundSprite)
		{
			backgroundImage.sprite = backgroundSprite;
		}
	}
}
