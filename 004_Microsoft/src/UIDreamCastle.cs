/*
 * Drives a dream-mission overlay. A fade amount set from outside sets the sleep fade effect and
 * starts or stops the falls-asleep sound. An alarm clock passed in is handed to the child clock
 * display, which starts hidden.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class UIDreamCastle : UIPlayerBasedCanvas
{
    [SerializeField, EventRef] string playerFallsAsleep = "event:/Objects/DreamMission/Objects_2D_DreamMission_PlayerFallsAsleep";
    [SerializeField] UIPlayerBasedEffectsFade sleepFade;
    [SerializeField] UIDreamCastleClock clock;

    EventInstance fallsAsleepInstance;

    protected override void Awake() {
        base.Awake();

        if (clock) {
            clock.Hide();
        }
    }


    public void SetSleepFade(float fade) {
        if (sleepFade) {
            sleepFade.SetFadeAmount(fade);
        }

        // The sound starts once when the fade rises above 0.1 and stops at 0.1 or below; e.g. 0.05
        // to 0.2 starts it, 0.2 to 0.5 keeps the same instance, and 0.5 to 0.1 stops it.
        if (fade > 0.1f) {
            if (!fallsAsleepInstance.isValid()) {
                fallsAsleepInstance = RuntimeManager.CreateInstance(playerFallsAsleep);
                fallsAsleepInstance.start();
            }
        }
        else {
            if (fallsAsleepInstance.isValid()) {
                fallsAsleepInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                fallsAsleepInstance.release();
                // Clearing the handle makes isValid false, so a later rise creates a fresh
                // instance.
                fallsAsleepInstance.clearHandle();
            }
        }
    }

    public void SetClock(DreamAlarmClock alarmClock) {
        if (clock) {
            clock.SetClock(alarmClock);
        }
    }

    void OnDestroy() {
        if (fallsAsleepInstance.isValid()) {
            fallsAsleepInstance.stop(STOP_MODE.IMMEDIATE);
            fallsAsleepInstance.release();
        }    
    }
}
