/*
 * Plays an FMOD event through WobblySoundRoomManager for a chosen SoundRoom, driven by lifecycle
 * events picked in the inspector. Start, destroy, enable and disable are passed to
 * HandleGameEvent, which calls Play or Stop when the event matches playEvent or stopEvent. The
 * instance is reused while valid, and is released back to the manager and cleared on stop or
 * destroy. The next Play then creates a new instance.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class StudioEventEmitterRoom : MonoBehaviour
{
    [EventRef, SerializeField] private string eventPath = "";

    public enum EmitterGameEventRoom
    {
        None,
        ObjectStart,
        ObjectDestroy,
        ObjectEnable,
        ObjectDisable
    }

    [SerializeField] private SoundRoom soundRoom;
    [SerializeField] private EmitterGameEventRoom playEvent = EmitterGameEventRoom.None;
    [SerializeField] private EmitterGameEventRoom stopEvent = EmitterGameEventRoom.None;
    [SerializeField] private bool allowFadeout = true;
    [SerializeField] private bool triggerOnce = false;
    [SerializeField] private bool bIs3D = true;
    protected EventInstance instance;
    private bool hasTriggered = false;
    /// <summary>
    /// Never set to true in the code shown, so the release step in Play does not run.
    /// </summary>
    private bool isOneshot = false;

    public EventInstance EventInstance
    {
        get { return instance; }
    }

    private void Start()
    {
        HandleGameEvent(EmitterGameEventRoom.ObjectStart);
    }

    private void OnDestroy()
    {
        HandleGameEvent(EmitterGameEventRoom.ObjectDestroy);
        if (instance.isValid())
        {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }
    }

    private void OnEnable()
    {
        HandleGameEvent(EmitterGameEventRoom.ObjectEnable);
    }

    private void OnDisable()
    {
        HandleGameEvent(EmitterGameEventRoom.ObjectDisable);
    }

    protected void HandleGameEvent(EmitterGameEventRoom gameEvent)
    {
        // If playEvent and stopEvent name the same event, the sound is started and then stopped in
        // the same call.
        if (playEvent == gameEvent)
        {
            Play();
        }

        if (stopEvent == gameEvent)
        {
            Stop();
        }
    }

    public void Play()
    {
        // With triggerOnce, only the first successful Play counts; later calls return here.
        if (triggerOnce && hasTriggered)
        {
            return;
        }

        if (string.IsNullOrEmpty(eventPath))
        {
            return;
        }

        // A handle that no longer points to a live instance is zeroed before the checks below.
        if (!instance.isValid())
        {
            instance.clearHandle();
        }

        if (isOneshot && instance.isValid())
        {
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }

        if (!instance.isValid())
        {
            instance = WobblySoundRoomManager.CreateInstance(soundRoom, eventPath);
            // A 3D sound follows the object's Rigidbody if it has one, and otherwise uses the 2D
            // rigidbody lookup.
            if (bIs3D)
            {
                var rigidbody = GetComponent<Rigidbody>();
                var rigidbody2D = GetComponent<Rigidbody2D>();
                var transform = GetComponent<Transform>();
                if (rigidbody)
                {
                    instance.set3DAttributes(this.gameObject.To3DAttributes(rigidbody));
                    RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody);
                }
                else
                {
                    instance.set3DAttributes(this.gameObject.To3DAttributes(rigidbody2D));
                    RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody2D);
                }
            }
        }

        // A valid existing instance is started again rather than replaced.
        instance.start();
        hasTriggered = true;
    }

    public void Stop()
    {
        if (instance.isValid())
        {
            // The handle is released and cleared at once, so the next Play always creates a new
            // instance.
            instance.stop(allowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }
    }

    public void SetParameter(string name, float value, bool ignoreseekspeed = false)
    {
        if (instance.isValid())
        {
            instance.setParameterByName(name, value, ignoreseekspeed);
        }
    }

    public void SetParameter(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
    {
        if (instance.isValid())
        {
            instance.setParameterByID(id, value, ignoreseekspeed);
        }
    }

    public bool IsPlaying()
    {
        if (instance.isValid())
        {
            PLAYBACK_STATE pLAYBACK_STATE;
            instance.getPlaybackState(out pLAYBACK_STATE);
            // Any state other than STOPPED counts as playing, including starting and stopping.
            return pLAYBACK_STATE != PLAYBACK_STATE.STOPPED;
        }

        return false;
    }
}
