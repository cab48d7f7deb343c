/*
 * Keeps one FMOD event instance per local player, created as each player's gameplay camera gets a
 * player controller and a studio listener. Each instance is heard only through that player's
 * listener. The public *All methods apply to every live slot. The started and attached state is
 * remembered so instances created later for newly arriving cameras catch up. Volume is split
 * evenly across cameras so the copies together sound like one instance.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class PlayerEventInstance
{
    /// <summary>
    /// Indexed by local player id; a default, invalid handle marks a player with no instance yet.
    /// </summary>
    private FMOD.Studio.EventInstance[] instances;

    private GUID guid;

    /// <summary>
    /// Remembered so instances created later can copy the started state. bCleanupAll blocks any
    /// further creation.
    /// </summary>
    private bool bStartedAll = false;
    private bool bCleanupAll = false;

    private Transform transform;
    private Rigidbody rigidbody;
    /// <summary>
    /// Set by the public attach method so OnCameraAssigned can attach later instances to the same
    /// transform and rigidbody.
    /// </summary>
    private bool bAttached = false;

    public PlayerEventInstance()
    {
        instances = new FMOD.Studio.EventInstance[Rewired.ReInput.players.playerCount];
    }
    
    public PlayerEventInstance(string path) : this()
    {
        guid = RuntimeManager.PathToGUID(path);
        
        UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
        UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.AddCallback(OnCameraUnassigned);
        // Replays cameras that already exist so they get instances without waiting for an
        // assignment event.
        UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(OnCameraAssigned);
    }
    
    ~PlayerEventInstance()
    {
        if(UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }
        
        CleanUpAll();
    }

    public void StartAll()
    {
        bStartedAll = true;
        
        foreach (EventInstance instance in instances)
        {
            Start(instance);
        }
    }
    
    /// <summary>
    /// Clears bStartedAll, so instances created after this call are not started.
    /// </summary>
    public void TriggerCueAll()
    {
        bStartedAll = false;
        
        foreach (EventInstance instance in instances)
        {
            TriggerCue(instance);
        }
    }

    public void StopAll(STOP_MODE stop)
    {
        bStartedAll = false;
        
        foreach (EventInstance instance in instances)
        {
            Stop(instance, stop);
        }
    }
    
    public void CleanUpAll()
    {
        bCleanupAll = true;
        
        if(UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }
        
        foreach (EventInstance instance in instances)
        {
            Cleanup(instance);
        }
    }

    public void AttachInstanceToGameObject(Transform transform, Rigidbody rigidbody)
    {
        bAttached = true;
        this.transform = transform;
        this.rigidbody = rigidbody;
        
        foreach (EventInstance instance in instances)
        {
            AttachInstanceToGameObject(instance, transform, rigidbody);
        }
    }

    private void AttachInstanceToGameObject(EventInstance eventInstance, Transform transform, Rigidbody rigidbody)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        
        RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
    }

    public void SetParameterByName(string name, float value)
    {
        foreach (EventInstance instance in instances)
        {
            if (instance.isValid())
            {
                instance.setParameterByName(name, value);
            }
        }
    }

    public void SetParameterByID(PARAMETER_ID id, float value)
    {
        foreach (EventInstance instance in instances)
        {
            if (instance.isValid())
            {
                instance.setParameterByID(id, value);
            }
        }
    }
    
    public void SetParameterByID(PlayerController playerController, PARAMETER_ID id, float value)
    {
        // The local player id indexes the array directly, so it must be below the Rewired player
        // count.
        int index = playerController.GetLocalPlayerid();

        var instance = instances[index];
        if (instance.isValid())
        {
            instance.setParameterByID(id, value);
        }
    }
    
    public void SetParameterByName(PlayerController playerController, string name, float value)
    {
        int index = playerController.GetLocalPlayerid();

        var instance = instances[index];
        if (instance.isValid())
        {
            instance.setParameterByName(name, value);
        }
    }
    
    private void Start(EventInstance eventInstance)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        
        eventInstance.start();
    }

    private void TriggerCue(EventInstance eventInstance)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        
        eventInstance.triggerCue();
    }
    
    private void Stop(EventInstance eventInstance, STOP_MODE stop)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        
        eventInstance.stop(stop);
    }

    private void Cleanup(EventInstance eventInstance)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        
        eventInstance.release();
        eventInstance.clearHandle();
    }

    private void OnCameraAssigned(GameplayCamera camera)
    {
        if (bCleanupAll)
        {
            return;
        }
        
        var playerController = camera.GetPlayerController();
        // With no controller yet, the method re-runs itself once the camera reports one.
        if (!playerController)
        {
            camera.onPlayerControllerAssigned += OnCameraAssigned;
            return;
        }
        // Removing a handler that was never added does nothing, so this is safe to run every time
        // and keeps the retry from firing twice.
        camera.onPlayerControllerAssigned -= OnCameraAssigned;
        
        int index = playerController.GetLocalPlayerid();

        var studioListener = camera.GetStudioListener();
        if (studioListener)
        {
            // EventInstance is a struct handle, so the new handle has to be written back into the
            // array.
            var instance = instances[index];
            if (!instance.isValid())
            {
                instance = RuntimeManager.CreateInstance(guid);
                // Routes the instance to a single listener; for example, listener number 2 gives
                // mask 4.
                instance.setListenerMask(1u << studioListener.ListenerNumber);
                if (index != 0)
                {
                    // Later copies jump to the first player's timeline position so all copies play
                    // in step.
                    var otherInstance = instances[0];
                    otherInstance.getTimelinePosition(out int position);
                    instance.setTimelinePosition(position);
                }
                instances[index] = instance;

                if (bAttached)
                {
                    AttachInstanceToGameObject(instance, transform, rigidbody);
                }
                
                if (bStartedAll)
                {
                    Start(instance);
                }
            }
        }

        // Runs even when no instance was created; for example, 2 cameras give each instance a
        // volume of 0.5.
        SetVolumeAll(1.0f / UnitySingleton<GameplayCameraManager>.Instance.Count());
    }

    private void OnCameraUnassigned(GameplayCamera camera)
    {
        var playerController = camera.GetPlayerController();
        if (playerController)
        {
            int index = playerController.GetLocalPlayerid();
            // The slot is stopped, released and cleared so a later assignment creates a new instance.
            Stop(instances[index], STOP_MODE.ALLOWFADEOUT);
            Cleanup(instances[index]);
            // Cleanup clears only its own copy of the struct, so the slot in the array is cleared
            // here.
            instances[index].clearHandle();
            
            // The remaining copies share the volume of a single instance.
            int count = 0;
            for (int i = 0; i < instances.Length; ++i)
            {
                if (instances[i].isValid())
                {
                    ++count;
                }
            }
            SetVolumeAll(1.0f / count);
        }
    }

    private void SetVolumeAll(float volume)
    {
        for (int i = 0; i < instances.Length; ++i)
        {
            EventInstance instance = instances[i];
            if (instance.isValid())
            {
                instance.setVolume(volume);
            }
        }
    }

    public FMOD.Studio.EventInstance GetEventInstance(PlayerController playerController)
    {
        if(playerController != null && playerController.IsLocal())
        {
            int indexInstance = playerController.GetLocalPlayerid();
            return instances[indexInstance];
        }            
        else
        {
            // Null or non-local controllers get a default handle, which reports as not valid.
            return new FMOD.Studio.EventInstance();
        }
    }
}
