/*
 * Shows one scoop row of an order with scoop, sauce and sprinkle images. Each image is shown only
 * when it has a sprite.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class IceCreamOrderDisplayOrderScoop : MonoBehaviour
{
    [SerializeField]
    private Image scoopImage;
    [SerializeField]
    private Image sauceImage;
    [SerializeField]
    private Image sprinklesImage;

    public void Set(Sprite scoopSprite, Sprite sauceSprite, Sprite sprinklesSprite)
    {
        if (scoopImage)
        {
            // The assignment yields the sprite, which Unity's object-to-bool conversion turns into
            // false for null. A null sprite therefore hides the image.
            scoopImage.enabled = (scoopImage.sprite = scoopSprite);
        }

        if (sauceImage)
        {
            sauceImage.enabled = (sauceImage.sprite = sauceSprite);
        }

        if (sprinklesImage)
        {
            sprinklesImage.enabled = (sprinklesImage.sprite = sprinklesSprite);
        }
    }
}
