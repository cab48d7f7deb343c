/*
 * Keeps two wind sounds matched to where gameplay cameras are. The exterior sound plays while the
 * world trigger holds a camera and the world and plane counts differ. The interior sound is
 * attached to planeSoundTransform and plays while any camera is in the plane trigger. Every
 * trigger event, and every enable or disable, runs CheckAudio, which starts a missing instance or
 * stops and releases one that should be silent.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class WeatherResearchStormPlaneWindAudio : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string interiorSound = "event:/Objects/WeatherStation/Objects_Weather_Storm_Plane_Interior_DoorWind";
    [SerializeField]
    [EventRef]
    private string exteriorSound = "event:/Objects/WeatherStation/Objects_2D_Weather_Storm_Plane_ExteriorWind";
    [SerializeField]
    private WobblyAudioCameraTrigger worldTrigger;
    [SerializeField]
    private WobblyAudioCameraTrigger insidePlaneTrigger;
    [SerializeField]
    private Transform planeSoundTransform;

    private EventInstance interiorInstance;
    private EventInstance exteriorInstance;

    private void Awake()
    {
        // Subscribed in Awake, so trigger events reach CheckAudio even while the component is
        // disabled; the enabled test there keeps the sounds off.
        insidePlaneTrigger.onCameraEntered += OnInsidePlaneTriggerEnter;
        insidePlaneTrigger.onCameraExited += OnInsidePlaneTriggerExit;
        worldTrigger.onCameraEntered += OnInsideWorldTriggerEnter;
        worldTrigger.onCameraExited += OnInsideWorldTriggerExit;
    }

    private void OnEnable()
    {
        CheckAudio();
    }

    private void OnDisable()
    {
        CheckAudio();
    }

    private void OnInsideWorldTriggerEnter(GameplayCamera gameplayCamera)
    {
        CheckAudio();
    }
    private void OnInsideWorldTriggerExit(GameplayCamera gameplayCamera)
    {
        CheckAudio();
    }

    private void OnInsidePlaneTriggerEnter(GameplayCamera gameplayCamera)
    {
        CheckAudio();
    }
    private void OnInsidePlaneTriggerExit(GameplayCamera gameplayCamera)
    {
        CheckAudio();
    }

    private void CheckAudio()
    {
        if(!worldTrigger || !insidePlaneTrigger)
        {
            return;
        }

        int worldCameras = worldTrigger.GetGameplayCameras().Count;
        int planeCameras = insidePlaneTrigger.GetGameplayCameras().Count;

        // Example: 2 cameras in the world trigger and 1 in the plane keeps the exterior sound
        // playing, while 2 and 2 stops it. During OnDisable, enabled is already false, so both
        // sounds stop.
        if (enabled && worldCameras > 0 && worldCameras != planeCameras)
        {
            if(!exteriorInstance.isValid())
            {
                exteriorInstance = RuntimeManager.CreateInstance(exteriorSound);
                exteriorInstance.start();
            }            
        }
        else
        {
            if (exteriorInstance.isValid())
            {
                exteriorInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                exteriorInstance.release();
                // clearHandle makes isValid false, so the next check creates a fresh instance.
                exteriorInstance.clearHandle();
            }
        }

        if (enabled && planeCameras > 0)
        {
            if (!interiorInstance.isValid())
            {
                interiorInstance = RuntimeManager.CreateInstance(interiorSound);
                RuntimeManager.AttachInstanceToGameObject(interiorInstance, planeSoundTransform.transform);
                interiorInstance.start();
            }
        }
        else
        {
            if (interiorInstance.isValid())
            {
                interiorInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                interiorInstance.release();
                interiorInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// On destroy, the sounds are cut immediately instead of fading out.
    /// </summary>
    private void OnDestroy()
    {
        if (interiorInstance.isValid())
        {
            interiorInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            interiorInstance.release();
        }
        if (exteriorInstance.isValid())
        {
            exteriorInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            exteriorInstance.release();
        }
    }
}
