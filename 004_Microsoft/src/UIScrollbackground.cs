/*
 * Scrolls a RawImage's texture by shifting its UV rect each frame at scrollSpeed UV units per
 * second.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(RawImage))]
public class UIScrollbackground : MonoBehaviour
{
    [SerializeField]
    private Vector2 scrollSpeed = Vector2.one;

    private RawImage rawImage;

    private void Awake()
    {
        rawImage = GetComponent<RawImage>();
    }

    private void Update()
    {
        if (rawImage)
        {
            Rect uvRect = rawImage.uvRect;
            // Unscaled time keeps the texture moving while the game's time scale is zero.
            uvRect.x += Time.unscaledDeltaTime * scrollSpeed.x;
            uvRect.y += Time.unscaledDeltaTime * scrollSpeed.y;
            rawImage.uvRect = uvRect;
        }
    }
}
