using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Script for handling sound rooms: when sound rooms are triggered this script updates their attached sounds as well as handling occlusion in case a player
/// is playing a sound while not in the same room
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.Global, false, "", false, true )]
public class WobblySoundRoomManager : UnitySingleton<WobblySoundRoomManager>
{
    /// <summary>
    /// FMOD parameter name. Events played through this manager are expected to expose it, with 1
    /// meaning occluded and 0 meaning heard from inside the room.
    /// </summary>
    private const string SoundRoomOcclusion_Parmeter = "SoundRoomOcclusion";

    /// <summary>
    /// A room is a key only while at least one camera is in it, because the exit removes the key
    /// when its list empties. So ContainsKey means "some camera is in this room".
    /// </summary>
    private readonly Dictionary<SoundRoom, List<GameplayCamera>> camerasInRooms = new();
    /// <summary>
    /// A list of pairs rather than a dictionary. Rooms are found by a linear FindIndex, and Update
    /// walks it by index.
    /// </summary>
    private List<KeyValuePair<SoundRoom, List<RoomEventInstance>>> attachedInstances = new();

    public static void PlayOneShot(SoundRoomData roomData, EventReference reference, Vector3 position = new())
    {
        PlayOneShot(roomData.soundRoom, roomData.bOcclusion, reference, position);
    }

    public static void PlayOneShot(SoundRoomData roomData, EventReference reference, GameObject gameObject)
    {
        PlayOneShotAttached(roomData.soundRoom, roomData.bOcclusion, reference, gameObject);
    }
    
    /// <summary>
    /// Without a manager in the scene the sound is silently dropped.
    /// </summary>
    public static void PlayOneShot(SoundRoom soundRoom, bool bOcclusion, EventReference reference, Vector3 position = new())
    {
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShot_Internal(soundRoom, bOcclusion, reference, position);
        }
    }

    public static void PlayOneShot(SoundRoom soundRoom, EventReference reference, Vector3 position = new())
    {
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShot_Internal(soundRoom, false, reference, position);
        }
    }

    public static void PlayOneShotAttached(SoundRoomData soundRoom, EventReference reference, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom.soundRoom, soundRoom.bOcclusion, reference, gameObject);
        }
    }

    public static void PlayOneShotAttached(SoundRoom soundRoom, bool bOcclusion, EventReference reference, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom, bOcclusion, reference, gameObject);
        }
    }
    
    public static void PlayOneShotAttached(SoundRoom soundRoom, EventReference reference, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom, false, reference, gameObject);
        }
    }

    
    
    
    
    public static void PlayOneShot(SoundRoomData roomData, string path, Vector3 position = new())
    {
        PlayOneShot(roomData.soundRoom, roomData.bOcclusion, path, position);
    }

    public static void PlayOneShot(SoundRoomData roomData, string path, GameObject gameObject)
    {
        PlayOneShotAttached(roomData.soundRoom, roomData.bOcclusion, path, gameObject);
    }
    
    public static void PlayOneShot(SoundRoom soundRoom, bool bOcclusion, string path, Vector3 position = new())
    {
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShot_Internal(soundRoom, bOcclusion, path, position);
        }
    }
    
    public static void PlayOneShot(SoundRoom soundRoom, string path, Vector3 position = new())
    {
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShot_Internal(soundRoom, false, path, position);
        }
    }

    public static void PlayOneShotAttached(SoundRoomData soundRoom, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom.soundRoom, soundRoom.bOcclusion, path, gameObject);
        }
    }

    public static void PlayOneShotAttached(SoundRoom soundRoom, bool bOcclusion, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom, bOcclusion, path, gameObject);
        }
    }
    
    public static void PlayOneShotAttached(SoundRoom soundRoom, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayOneShotAttached_Internal(soundRoom, false, path, gameObject);
        }
    }
    
    
    
    
    public static EventInstance CreateInstance(SoundRoomData roomData, EventReference reference, float fadeTime = 1f)
    {
        return CreateInstance(roomData.soundRoom, roomData.bOcclusion, reference, fadeTime);
    }
    
    /// <summary>
    /// If no manager exists, this returns a default EventInstance that was never created. Callers
    /// should treat it as not playing.
    /// </summary>
    public static EventInstance CreateInstance(SoundRoom soundRoom, EventReference reference, float fadeTime = 1f)
    {
        EventInstance eventInstance = new();
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.GetRawInstance().CreateInstance_Internal(soundRoom, false, reference, fadeTime);
        }
        return eventInstance;
    }
    
    public static EventInstance CreateInstance(SoundRoom soundRoom, bool bOcclusion, EventReference reference, float fadeTime = 1f)
    {
        EventInstance eventInstance = new();
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.GetRawInstance().CreateInstance_Internal(soundRoom, bOcclusion, reference, fadeTime);
        }
        return eventInstance;
    }




    public static EventInstance CreateInstance(SoundRoomData roomData, string path, float fadeTime = 1f)
    {
        return CreateInstance(roomData.soundRoom, roomData.bOcclusion, path, fadeTime);
    }
    
    public static EventInstance CreateInstance(SoundRoom soundRoom, string path, float fadeTime = 1f)
    {
        EventInstance eventInstance = new();
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.GetRawInstance().CreateInstance_Internal(soundRoom, false, path, fadeTime);
        }
        return eventInstance;
    }
    
    public static EventInstance CreateInstance(SoundRoom soundRoom, bool bOcclusion, string path, float fadeTime = 1f)
    {
        EventInstance eventInstance = new();
        // WobblySoundRoomManager must exist in the scene to play audio
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.GetRawInstance().CreateInstance_Internal(soundRoom, bOcclusion, path, fadeTime);
        }
        return eventInstance;
    }


    
    
    
    public static void ReleaseInstance(SoundRoomData soundRoom, EventInstance eventInstance)
    {
        ReleaseInstance(soundRoom.soundRoom, eventInstance);
    }
    
    /// <summary>
    /// Without a manager there is no room bookkeeping to undo, so the instance is only unpaused and
    /// released directly.
    /// </summary>
    public static void ReleaseInstance(SoundRoom soundRoom, EventInstance eventInstance)
    {
        // WobblySoundRoomManager must exist in the scene otherwise it will leak
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().ReleaseInstance_Internal(soundRoom, eventInstance);
        }
        else
        {
            // Unpause before release. A paused instance would otherwise sit without progressing,
            // and FMOD frees an instance only once it stops.
            eventInstance.setPaused(false);
            eventInstance.release();
        }
    }

    public static void PlayerEnterRoom(SoundRoom soundRoom, GameplayCamera gameplayCamera)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayerEnterRoom_Internal(soundRoom, gameplayCamera);
        }
    }

    public static void PlayerExitRoom(SoundRoom soundRoom, GameplayCamera gameplayCamera)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.GetRawInstance().PlayerExitRoom_Internal(soundRoom, gameplayCamera);
        }
    }

    /// <summary>
    /// Adding the same camera twice gives two entries, and it then takes two exits before the room
    /// counts as empty.
    /// </summary>
    private void PlayerEnterRoom_Internal(SoundRoom soundRoom, GameplayCamera gameplayCamera)
    {
        if (camerasInRooms.TryGetValue(soundRoom, out List<GameplayCamera> cameras))
        {
            cameras.Add(gameplayCamera);
            return;
        }
        camerasInRooms.Add(soundRoom, new List<GameplayCamera>{gameplayCamera});
    }

    /// <summary>
    /// Remove drops one occurrence. An exit for a room with no entry is ignored.
    /// </summary>
    private void PlayerExitRoom_Internal(SoundRoom soundRoom, GameplayCamera gameplayCamera)
    {
        if (camerasInRooms.TryGetValue(soundRoom, out List<GameplayCamera> cameras))
        {
            cameras.Remove(gameplayCamera);
            if (cameras.Count == 0)
            {
                camerasInRooms.Remove(soundRoom);
            }
        }
    }

    /// <summary>
    /// A non-occluded sound in a room with no camera is never created at all, unlike long-lived
    /// instances, which are kept muted and paused.
    /// </summary>
    private void PlayOneShot_Internal(SoundRoom soundRoom, bool bOcclusion, EventReference reference, Vector3 position = new())
    {
        bool bRoomContainsCameras = camerasInRooms.ContainsKey(soundRoom);
        // play the oneshot if it has no room, a camera is in the room or it is an occluded sound
        if (soundRoom == SoundRoom.None || bRoomContainsCameras || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(reference);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            // occluded sounds heard from outside the room get the occlusion parameter
            if (bOcclusion && !bRoomContainsCameras)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
            }
            eventInstance.start();
            // Release right after start lets FMOD free the instance once playback ends. The handle
            // must not be used afterwards.
            eventInstance.release();
        }
    }
    
    private void PlayOneShotAttached_Internal(SoundRoom soundRoom, bool bOcclusion, EventReference reference, GameObject gameObject)
    {
        bool bRoomContainsCameras = camerasInRooms.ContainsKey(soundRoom);
        // play the oneshot if it has no room, a camera is in the room or it is an occluded sound
        if (soundRoom == SoundRoom.None || bRoomContainsCameras || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(reference);
            // The Rigidbody may be absent, in which case GetComponent returns null and the
            // instance follows the transform only.
            RuntimeManager.AttachInstanceToGameObject(eventInstance, gameObject.transform, gameObject.GetComponent<Rigidbody>());
            // occluded sounds heard from outside the room get the occlusion parameter
            if (bOcclusion && !bRoomContainsCameras)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
            }
            eventInstance.start();
            eventInstance.release();
        }
    }
    
    private void PlayOneShot_Internal(SoundRoom soundRoom, bool bOcclusion, string path, Vector3 position = new())
    {
        bool bRoomContainsCameras = camerasInRooms.ContainsKey(soundRoom);
        // play the oneshot if it has no room, a camera is in the room or it is an occluded sound
        if (soundRoom == SoundRoom.None || bRoomContainsCameras || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(path);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            // occluded sounds heard from outside the room get the occlusion parameter
            if (bOcclusion && !bRoomContainsCameras)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
            }
            eventInstance.start();
            eventInstance.release();
        }
    }
    
    private void PlayOneShotAttached_Internal(SoundRoom soundRoom, bool bOcclusion, string path, GameObject gameObject)
    {
        bool bRoomContainsCameras = camerasInRooms.ContainsKey(soundRoom);
        // play the oneshot if it has no room, a camera is in the room or it is an occluded sound
        if (soundRoom == SoundRoom.None || bRoomContainsCameras || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(path);
            RuntimeManager.AttachInstanceToGameObject(eventInstance, gameObject.transform, gameObject.GetComponent<Rigidbody>());
            // occluded sounds heard from outside the room get the occlusion parameter
            if (bOcclusion && !bRoomContainsCameras)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
            }
            eventInstance.start();
            eventInstance.release();
        }
    }

    private EventInstance CreateInstance_Internal(SoundRoom soundRoom, bool bOcclusion, string path, float fadeTime = 1f)
    {
        // A null or empty path yields an uncreated instance and nothing is tracked, so a later
        // release only touches that empty handle.
        if (string.IsNullOrEmpty(path))
        {
            return new EventInstance();
        }
        
        var ret = RuntimeManager.CreateInstance(path);
        return HandleInstance_Internal(ret, soundRoom, bOcclusion, fadeTime);
    }
    
    private EventInstance CreateInstance_Internal(SoundRoom soundRoom, bool bOcclusion, EventReference reference, float fadeTime = 1f)
    {
        if (reference.IsNull)
        {
            return new EventInstance();
        }
        
        var ret = RuntimeManager.CreateInstance(reference);
        return HandleInstance_Internal(ret, soundRoom, bOcclusion, fadeTime);
    }

    /// <summary>
    /// Every created instance is recorded under its room, including SoundRoom.None, even though
    /// Update skips None. It stays recorded until ReleaseInstance is called with the same room.
    /// </summary>
    private EventInstance HandleInstance_Internal(EventInstance eventInstance, SoundRoom soundRoom, bool bOcclusion, float fadeTime = 1f)
    {
        RoomEventInstance roomEventInstance = new ();
        roomEventInstance.eventInstance = eventInstance;
        roomEventInstance.fadeTime = fadeTime;
        roomEventInstance.bOcclusion = bOcclusion;
        
        bool bRoomContainsCameras = camerasInRooms.ContainsKey(soundRoom);
        
        // if occlusion is enabled we don't want to mute the event, instead we need to hear the event but with the occlusion parameter added
        if (bOcclusion)
        {
            // we are an occluded sound
            if (!bRoomContainsCameras)
            {
                // if the player is not in the room we just set the occlusion parameter value to 1
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
            }
        }
        // if not checking proper occlusion
        else if(soundRoom != SoundRoom.None)
        {
            // if the player is not in the room or has no cameras in the room we set volume to 0 and pause it to avoid unnecessary DSP
            roomEventInstance.eventInstance.setVolume(bRoomContainsCameras ? 1 : 0);
            roomEventInstance.eventInstance.setPaused(!bRoomContainsCameras);
        }

        // Instances are grouped per room, so one lookup per room covers all of its instances in
        // Update.
        var index = attachedInstances.FindIndex(x => x.Key == soundRoom);
        if (index >= 0)
        {
            attachedInstances[index].Value.Add(roomEventInstance);
        }
        else
        {
            attachedInstances.Add(new KeyValuePair<SoundRoom, List<RoomEventInstance>>(soundRoom, new List<RoomEventInstance>{roomEventInstance}));
        }
        return eventInstance;
    }
    
    private void ReleaseInstance_Internal(SoundRoom soundRoom, EventInstance eventInstance)
    {
        var index = attachedInstances.FindIndex(x => x.Key == soundRoom);
        if (index >= 0)
        {
            // Matching is by FMOD handle, so the room passed here must be the one used at
            // creation, or the entry stays in the list.
            attachedInstances[index].Value.RemoveAll(x => x.eventInstance.handle == eventInstance.handle);
            if (attachedInstances[index].Value.Count == 0)
            {
                // The room entry is dropped once empty, which keeps Update from visiting rooms
                // with no instances.
                attachedInstances.RemoveSwapBack(index);
            }
        }
        
        eventInstance.setPaused(false);
        eventInstance.release();
    }

    /// <summary>
    /// Runs every frame. Non-occluded sounds fade toward the target volume, and occluded sounds
    /// only toggle their parameter when the room state changes.
    /// </summary>
    private void Update()
    {
        for (var i = 0; i < attachedInstances.Count; i++)
        {
            KeyValuePair<SoundRoom, List<RoomEventInstance>> pair = attachedInstances[i];
            // exclude "None" types as they aren't in rooms
            if (pair.Key == SoundRoom.None) continue;
            if (camerasInRooms.ContainsKey(pair.Key))
            {
                // in the room
                for (var eventIndex = 0; eventIndex < pair.Value.Count; eventIndex++)
                {
                    RoomEventInstance roomEvent = pair.Value[eventIndex];
                    if (!roomEvent.bOcclusion)
                    {
                        // if not occlusion we need to move our volume towards 1 based on the fadeTime
                        roomEvent.eventInstance.getVolume(out float volume);
                        // fadeTime is a rate per second, not a duration. With fadeTime 2, volume
                        // rises from 0 to 1 in 0.5 s, and with 0.5 it takes 2 s. A fadeTime of 0
                        // freezes the volume.
                        volume = Mathf.MoveTowards(volume, 1f, Time.deltaTime * roomEvent.fadeTime);
                        roomEvent.eventInstance.setVolume(volume);
                    }
                    // basically if I have an occluded sound, I need to update the parameter as soon as we enter the room, changing it during runtime requires more checks
                    // that i don't need to do
                    else if(roomEvent.bCurrentOcclusion != roomEvent.bOcclusion)
                    {
                        // Only writes the parameter when the stored state differs, so FMOD is not
                        // called every frame while nothing changes.
                        roomEvent.bCurrentOcclusion = false;
                        roomEvent.eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 0f);
                    }
                    // Every instance in an occupied room is unpaused, including ones paused at
                    // creation.
                    roomEvent.eventInstance.setPaused(false);
                }
            }
            else
            {
                // not in the room
                for (var eventIndex = 0; eventIndex < pair.Value.Count; eventIndex++)
                {
                    RoomEventInstance roomEvent = pair.Value[eventIndex];
                    if (!roomEvent.bOcclusion)
                    {
                        // if not occlusion we need to move our volume towards 0 based on the fadeTime
                        roomEvent.eventInstance.getVolume(out float volume);
                        volume = Mathf.MoveTowards(volume, 0f, Time.deltaTime * roomEvent.fadeTime);
                        roomEvent.eventInstance.setVolume(volume);
                        // A sound is paused only after it has fully faded to 0, so leaving a room
                        // fades it out instead of cutting it.
                        roomEvent.eventInstance.setPaused(volume <= 0);
                    }
                    // basically if I have an occluded sound, I need to update the parameter as soon as we exit the room, changing it during runtime requires more checks
                    // that i don't need to do
                    else if(roomEvent.bCurrentOcclusion != roomEvent.bOcclusion)
                    {
                        roomEvent.bCurrentOcclusion = true;
                        roomEvent.eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the live dictionary, not a copy. Changes made by callers alter room detection.
    /// </summary>
    public Dictionary<SoundRoom, List<GameplayCamera>> GetCamerasInRoom()
    {
        return camerasInRooms;
    }
}
