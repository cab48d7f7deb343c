/*
 * Drives one shared FMOD music event from a serialized parameter asset and a GUID string that
 * picks a track. Apply receives the caller's event handle and the last asset used. If the asset
 * changed, the old event fades out and is freed. A missing event is created and started, and the
 * track's index is written to the Music_Controller parameter only when it differs from the current
 * value.
 */
using FMODUnity;
using System;
using UnityEngine;

[Serializable]
public class MusicController
{
    [SerializeField]
    private MusicControllerParametersData parametersData;

    [SerializeField]
    private string musicGUIDStr;

    public void Apply(ref FMOD.Studio.EventInstance eventInstance, ref MusicControllerParametersData previousData, out bool bCreatedNewEvent)
    {
        bCreatedNewEvent = false;
        if (previousData != parametersData && eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            eventInstance.release();
            eventInstance.clearHandle();
        }

        previousData = parametersData;

        if (parametersData)
        {
            if (!eventInstance.isValid())
            {
                bCreatedNewEvent = true;
                eventInstance = FMODUnity.RuntimeManager.CreateInstance(parametersData.GetMusicEvent());
                eventInstance.start();
            }
        }
        else
        {
            Debug.LogError($"No parameter data");
            return;
        }

        if (eventInstance.isValid())
        {
            MusicControllerParamData data = parametersData.GetMusicParamData(musicGUIDStr);
            if (data != null)
            {
                FMOD.RESULT result = eventInstance.getParameterByName("Music_Controller", out float idx);
                if (result == FMOD.RESULT.OK)
                {
                    // If reading the parameter fails nothing is written; if it already equals the
                    // index, say 2 and 2, the write is skipped.
                    if (idx == data.index)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                eventInstance.setParameterByName("Music_Controller", data.index);
            }
            else
            {
                Debug.LogError($"Parm with guid {musicGUIDStr}doesn't exist");
            }
        }
    }

    public bool IsValid()
    {
        // Apply does not consult this check.
        return !string.IsNullOrEmpty(musicGUIDStr) && parametersData != null;
    }
}
