/*
 * Sets FMOD global parameters when the first camera enters the required WobblyAudioCameraTrigger,
 * and sets the exit values when the last one leaves. bIn records whether the enter values are in
 * effect, so destroying the object while inside still applies the exit values.
 */
using System;
using FMODUnity;
using UnityEngine;

[Serializable]
struct WobblyGlobalTriggerDataRef
{
    [SerializeField, ParamRef] private string globalReference;
    [SerializeField] private float value;

    public void Apply()
    {
        // Sets a global parameter on the Studio system by name, not on a single event instance.
        RuntimeManager.StudioSystem.setParameterByName(globalReference, value);
    }
}

[RequireComponent(typeof(WobblyAudioCameraTrigger))]
public class WobblyGlobalTrigger : MonoBehaviour
{
    [SerializeField] private WobblyGlobalTriggerDataRef[] onEnter;
    [SerializeField] private WobblyGlobalTriggerDataRef[] onExit;

    private bool bIn;

    /// <summary>
    /// Subscribes only to the first-entry and last-exit events, so the values change once per
    /// occupied period.
    /// </summary>
    private void Awake()
    {
        WobblyAudioCameraTrigger trigger = GetComponent<WobblyAudioCameraTrigger>();
        if (trigger)
        {
            trigger.onFirstCameraEntered += OnFirstCameraEntered;
            trigger.onLastCameraExited += OnLastCameraExited;
        }
    }

    private void OnDestroy()
    {
        // Without this, values set on entry would stay in effect after the trigger is destroyed.
        if (bIn)
        {
            foreach (WobblyGlobalTriggerDataRef reference in onExit)
            {
                reference.Apply();
            }
            bIn = false;
        }
    }

    private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
    {
        bIn = true;
        foreach (var reference in onEnter)
        {
            reference.Apply();
        }
    }
    
    private void OnLastCameraExited(GameplayCamera gameplayCamera)
    {
        bIn = false;
        foreach (var reference in onExit)
        {
            reference.Apply();
        }
    }
}
