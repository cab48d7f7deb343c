/*
 * Links a camera trigger volume to a visibility renderer: when a player's gameplay camera enters,
 * the object is shown to that camera's player, and when it leaves, it is hidden from that player
 * again.
 */
using UnityEngine;

public class PlayerVisibilityCameraTrigger : MonoBehaviour
{
    [SerializeField] private WobblyAudioCameraTrigger cameraTrigger = default;
    [SerializeField] private PlayerVisibilityRenderer visibilityRenderer = default;

    private void Awake()
    {
        //register for camera enter/exit..
        if (cameraTrigger)
        {
            // Subscribed once in Awake and only if a trigger is assigned; without a visibility
            // renderer the events have no effect.
            cameraTrigger.onCameraEntered += OnCameraEntered;
            cameraTrigger.onCameraExited += OnCameraExited;
        }
    }

    private void OnCameraEntered(GameplayCamera gameplayCamera)
    {
        if (visibilityRenderer)
        {
            visibilityRenderer.Show(gameplayCamera.GetPlayerController());
        }
    }

    private void OnCameraExited(GameplayCamera gameplayCamera)
    {
        if (visibilityRenderer)
        {
            visibilityRenderer.Hide(gameplayCamera.GetPlayerController());
        }
    }
}
