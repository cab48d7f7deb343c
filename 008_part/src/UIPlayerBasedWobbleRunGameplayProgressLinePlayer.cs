/*
 * Represents one player on the progress line: it shows that player's render-texture portrait and
 * slides along the line as they advance. Assign binds a controller once and hooks its
 * character-spawn event, so the portrait follows each newly spawned character; OnDestroy removes
 * that hook. Each frame the player's world position becomes a fraction along the position line,
 * and the icon eases toward the matching horizontal offset.
 */
using ModWobblyLife;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedWobbleRunGameplayProgressLinePlayer : MonoBehaviour
{
    [SerializeField]
    private RawImage playerImage;

    private ModPlayerController playerController;

    private RenderTexture currentRenderTexture = null;

    private WobbleRunPositionLineSystem lineSystem;

    private RectTransform sizeContent;

    private void Awake()
    {
        // Found once per icon by a scene search; while it is missing, Update does nothing.
        lineSystem = FindObjectOfType<WobbleRunPositionLineSystem>();
    }

    private void OnDestroy()
    {
        if (playerController)
        {
            Unassign(playerController);
        }
    }

    public void Assign(RectTransform sizeContent, ModPlayerController playerController)
    {
        // Binding happens once; later calls are ignored while a controller is held.
        if (this.playerController)
        {
            return;
        }

        this.sizeContent = sizeContent;
        this.playerController = playerController;
        if (playerController)
        {
            if (playerController.GetPlayerCharacter())
            {
                // A character that already exists is handled now, because the spawn event covers
                // only later spawns.
                OnPlayerCharacterSpawned(playerController, playerController.GetPlayerCharacter());
            }

            playerController.onPlayerCharacterSpawned += OnPlayerCharacterSpawned;
        }
    }

    private void Unassign(ModPlayerController playerController)
    {
        if (playerController)
        {
            playerController.onPlayerCharacterSpawned -= OnPlayerCharacterSpawned;
        }
    }

    private void OnPlayerCharacterSpawned(ModPlayerController modPlayerController, ModPlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            ModPlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
            if (renderTextureCamera)
            {
                currentRenderTexture = renderTextureCamera.GetRenderTexture();
                playerImage.texture = currentRenderTexture;
            }
        }
    }

    private void Update()
    {
        if (playerImage && lineSystem)
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform)
            {
                float percentThroughLine = lineSystem.GetPercentageThroughLine(playerTransform.position);

                RectTransform rectTransform = transform as RectTransform;
                if (rectTransform && sizeContent)
                {
                    Vector2 finalPosition = rectTransform.anchoredPosition;
                    // The target x scales the line fraction by the width of sizeContent plus the
                    // parent's width; a fraction of 0.5 with widths 800 and 200 gives 500.
                    finalPosition.x = percentThroughLine * (sizeContent.sizeDelta.x + ((RectTransform)rectTransform.parent).sizeDelta.x);
                    // Each frame the icon covers deltaTime times ten of the remaining gap, about a
                    // sixth at 60 frames per second, so it glides instead of jumping.
                    rectTransform.anchoredPosition = Vector2.Lerp(rectTransform.anchoredPosition, finalPosition, Time.deltaTime * 10);
                }
            }

            // Unity objects convert to bool, so the portrait stays hidden until a render texture
            // has been assigned.
            playerImage.enabled = currentRenderTexture;
        }
    }
}
