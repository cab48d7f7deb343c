/*
 * Plays FMOD events chosen by name through WobblySoundRoomManager and a configured sound room.
 * Each AnimationSoundData entry either fires a one-shot or owns one looping event instance, which
 * is released through the same manager on stop or cleanup. AnimationSound bakes the entries into a
 * name lookup on first use and refuses to start an entry that is already playing. It gives
 * subclasses hooks after each play and stop, and on destroy it stops every owned instance
 * immediately and blocks further plays.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public class AnimationSoundData
{
    public string soundName;
    [EventRef] public string fmodEvent;
    public bool bOneShot;
    public bool bTriggerCue;
    public Transform overrideTransform;
    public bool bAttached;

    [NonSerialized]
    private EventInstance eventInstance;

    public void Play(SoundRoomData soundRoomData, Transform transform)
    {
        // A valid handle means a looping instance from an earlier call is still owned, so a second
        // play is ignored.
        if (eventInstance.isValid())
        {
            return;
        }

        if (string.IsNullOrEmpty(fmodEvent))
        {
            return;
        }

        if (!overrideTransform)
        {
            // The fallback is stored in the field, so later plays keep using this transform even
            // if a different one is passed.
            overrideTransform = transform;
        }
        
        if (bOneShot)
        {
            if (bAttached)
            {
                WobblySoundRoomManager.PlayOneShotAttached(soundRoomData, fmodEvent, overrideTransform.gameObject);
            }
            else
            {
                WobblySoundRoomManager.PlayOneShot(soundRoomData, fmodEvent, overrideTransform.position);
            }

            // One-shots keep no instance, so IsPlaying stays false and they fire again on every
            // call.
            return;
        }
        
        eventInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, fmodEvent);
        if (bAttached)
        {
            RuntimeManager.AttachInstanceToGameObject(eventInstance, overrideTransform);
        }
        else
        {
            // A non-attached instance gets its position once at start and does not follow the
            // transform.
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(overrideTransform.position));
        }
        eventInstance.start();
    }

    public void Stop(SoundRoomData soundRoomData)
    {
        if (eventInstance.isValid())
        {
            if (bTriggerCue)
            {
                eventInstance.triggerCue();
            }
            else
            {
                eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }

            WobblySoundRoomManager.ReleaseInstance(soundRoomData, eventInstance);
            // Clearing the handle makes isValid false, which is what IsPlaying and the next Play
            // check.
            eventInstance.clearHandle();
        }
    }

    public void Cleanup(SoundRoomData soundRoomData)
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, eventInstance);
            eventInstance.clearHandle();
        }
    }
    
    public bool IsPlaying()
    {
        return eventInstance.isValid();
    }
}

[DisallowMultipleComponent]
public class AnimationSound : MonoBehaviour
{
    [SerializeField] private AnimationSoundData[] soundDatas;

    [SerializeField] private SoundRoomData soundRoom;

    private Dictionary<string, AnimationSoundData> packagedData;

    private bool bBaked;
    
    private bool bDestroyed;

    private void OnDestroy()
    {
        // Set first, so any later PlaySound call returns before creating an instance.
        bDestroyed = true;
        
        if (packagedData != null)
        {
            foreach (KeyValuePair<string, AnimationSoundData> pair in packagedData)
            {
                pair.Value.Cleanup(soundRoom);
            }
        }
    }

    private void Bake()
    {
        if (bBaked)
        {
            return;
        }
        bBaked = true;
        
        packagedData = new Dictionary<string, AnimationSoundData>();
        if (soundDatas != null)
        {
            for (var i = 0; i < soundDatas.Length; i++)
            {
                packagedData.Add(soundDatas[i].soundName, soundDatas[i]);
            }
        }
    }

    public void PlaySound(string soundName)
    {
        if (!enabled)
        {
            return;
        }

        if (bDestroyed)
        {
            return;
        }
        
        Bake();

        if (packagedData.TryGetValue(soundName, out AnimationSoundData data))
        {
            // A looping entry that is still sounding is not restarted, and its hook is not raised
            // again.
            if (data.IsPlaying())
            {
                return;
            }
            
            data.Play(soundRoom, transform);
            OnPlaySound(soundName);
        }
    }

    protected virtual void OnPlaySound(string soundName)
    {
        
    }

    public void StopSound(string soundName)
    {
        if (!enabled)
        {
            return;
        }
        
        Bake();

        if (packagedData.TryGetValue(soundName, out AnimationSoundData data))
        {
            data.Stop(soundRoom);
            OnStopSound(soundName);
        }
    }

    protected virtual void OnStopSound(string soundName)
    {
        
    }

    public void StopAllSounds()
    {
        // If no sound was ever played or stopped, nothing was baked and there is nothing to stop.
        // StopSound also returns early while the component is disabled.
        if (packagedData != null)
        {
            foreach (KeyValuePair<string, AnimationSoundData> pair in packagedData)
            {
                StopSound(pair.Key);
            }
        }
    }
}
