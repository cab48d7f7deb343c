using UnityEngine;

/// <summary>
/// Trigger for enabling sound rooms
/// </summary>
public class WobblySoundRoom : WobblyAudioCameraTrigger
{
    [SerializeField]
    private SoundRoom soundRoom;
    
    /// <summary>
    /// The layer is set on every Awake, so the room trigger stays on the Audio layer even if it was
    /// authored on another layer.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        
        // put it on the "audio" layer so it doesn't interfere with the logic checks
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    /// <summary>
    /// The base class runs first, then the manager records this camera against the room. Each enter
    /// must be matched by one exit, because the manager counts duplicates.
    /// </summary>
    protected override void OnCameraEnter(GameplayCamera gameplayCamera)
    {
        base.OnCameraEnter(gameplayCamera);
        WobblySoundRoomManager.PlayerEnterRoom(soundRoom, gameplayCamera);
    }

    protected override void OnCameraExit(GameplayCamera gameplayCamera)
    {
        base.OnCameraExit(gameplayCamera);
        WobblySoundRoomManager.PlayerExitRoom(soundRoom, gameplayCamera);
    }
}
