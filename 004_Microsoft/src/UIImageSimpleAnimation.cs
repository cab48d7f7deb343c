/*
 * Cycles an Image through a sprite list. It moves one frame forward each time at least
 * timeInterval seconds of Time.time have passed, and wraps to the first sprite.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public class UIImageSimpleAnimation : MonoBehaviour
{
    [SerializeField]
    private Sprite[] sprites;

    [SerializeField]
    private float timeInterval = 0.1f;

    private float time = 0.0f;
    private int spriteIndex = 0;
    private Image image;

    private void Awake()
    {
        image = GetComponent<Image>();
        SetSpriteIndex(spriteIndex);
    }

    private void Update()
    {
        var currentTime = Time.time;
        if (currentTime - time >= timeInterval)
        {
            // Restarts the timer from the current frame time, so lateness carries over: with 0.1
            // s, a step at 0.13 makes the next one at 0.23 or later.
            time = currentTime;
            spriteIndex++;
            if (spriteIndex >= sprites.Length)
            {
                spriteIndex = 0;
            }

            SetSpriteIndex(spriteIndex);
        }
    }

    private void SetSpriteIndex(int index)
    {
        // With an empty array the wrap leaves index 0, and this check then sets nothing.
        if (sprites.Length <= index)
        {
            return;
        }

        if (image)
        {
            image.sprite = sprites[index];
        }
    }
}
