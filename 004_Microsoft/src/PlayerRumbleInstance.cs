/// <summary>
/// Playback state for one rumble effect, where the constructor assigns it to a local player's input
/// manager and Update, given that manager, drives it. Play, Pause, Stop and Release flip two flags
/// and call hooks that subclasses can override. A released instance keeps playing until it is
/// stopped, and the next Update after that unassigns it from the manager.
/// </summary>
public abstract class PlayerRumbleInstance
{
    private bool bIsPlaying;
    private bool bIsReleased;

    private float timeScale = 1;
    private float intensity = 1;

    protected readonly PlayerRumbleDataScriptableObject data;
    protected readonly PlayerRumbleMode rumbleMode;

    /// <summary>
    /// Only a non-null, local player that has an input manager gets the rumble assigned; otherwise
    /// the instance exists but is never attached.
    /// </summary>
    public PlayerRumbleInstance(PlayerRumbleMode rumbleMode, PlayerRumbleDataScriptableObject data, PlayerController playerController)
    {
        this.data = data;
        this.rumbleMode = rumbleMode;

        if (playerController)
        {
            if (playerController.IsLocal())
            {
                PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
                if (inputManager)
                {
                    inputManager.AssignRumble(this);
                }
            }
        }
    }

    public void Update(PlayerControllerInputManager inputManager)
    {
        if (bIsPlaying)
        {
            // Subclasses receive frame time scaled by timeScale (0.016 s at a scale of 0.5 becomes
            // 0.008 s), plus the current intensity.
            OnUpdate(inputManager, UnityEngine.Time.deltaTime * timeScale, intensity);
        }
        else if (bIsReleased)
        {
            inputManager.UnassignRumble(this);
        }
    }

    protected abstract void OnUpdate(PlayerControllerInputManager inputManager, float deltaTime, float intensity);

    public void Play()
    {
        // A released instance cannot start again, and a second Play while it is already playing
        // does nothing.
        if (bIsPlaying || bIsReleased)
        {
            return;
        }

        bIsPlaying = true;
        OnPlay();
    }
    public void Pause()
    {
        if (!bIsPlaying || bIsReleased)
        {
            return;
        }

        bIsPlaying = false;
        OnPause();
    }
    public void Stop()
    {
        // Unlike Pause, Stop still works after Release, and that is what lets a released instance
        // end and then be unassigned in Update.
        if (!bIsPlaying)
        {
            return;
        }

        bIsPlaying = false;
        OnStop();
    }

    public void Release()
    {
        bIsReleased = true;
        OnRelease();
    }

    protected virtual void OnPlay()
    {

    }
    protected virtual void OnPause()
    {

    }
    protected virtual void OnStop()
    {

    }

    protected virtual void OnRelease()
    {

    }

    public void SetIntensity(float intensity)
    {
        this.intensity = intensity;
    }
    public void SetTimeScale(float timeScale)
    {
        this.timeScale = timeScale;
    }
}
