/*
 * Shows an alarm clock's remaining time as a slider, rotating clock hands and a swinging hammer,
 * and sets animator states for the bad zone and for failure. SetClock moves the run-out and
 * time-added subscriptions from the old clock to the new one, and shows the UI if time is left.
 * Update hides the UI while no clock is set, or while time has never been added and none is left.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDreamCastleClock : UIElement {
    /// <summary>
    /// Slider maximum; with more than 100 seconds left the slider stays full, since the slider
    /// clamps its value to its range.
    /// </summary>
    const float ClockMaxSeconds = 100f;
    
    [SerializeField] Slider slider;
    [SerializeField] Animator animator;
    [SerializeField] Transform littleHandTransform;
    [SerializeField] Transform bigHandTransform;
    [SerializeField] Transform hammerTransform;

    DreamAlarmClock currentAlarmClock;

    int animator_bInBadZone;
    int animator_tFail;

    bool bAddedTimeAtleastOnce = false;

    protected override void Awake() {
        base.Awake();
        
        animator_bInBadZone = Animator.StringToHash("bInBadZone");
        animator_tFail = Animator.StringToHash("tFail");
    }

    void OnDestroy() {
        if (currentAlarmClock) {
            currentAlarmClock.onRanOutOfTime -= OnRanOutOfTime;
            currentAlarmClock.onTimeAdded -= OnTimeAdded;
        }
    }

    public void SetClock(DreamAlarmClock dreamAlarmClock) {
        // Reset for each clock, so a new clock with no seconds left stays hidden until time is
        // added.
        bAddedTimeAtleastOnce = false;

        if (currentAlarmClock) {
            currentAlarmClock.onRanOutOfTime -= OnRanOutOfTime;
            currentAlarmClock.onTimeAdded -= OnTimeAdded;
        }

        if (animator) {
            animator.ResetTrigger(animator_tFail);
        }

        currentAlarmClock = dreamAlarmClock;
        
        if (dreamAlarmClock) {
            dreamAlarmClock.onRanOutOfTime += OnRanOutOfTime;
            dreamAlarmClock.onTimeAdded += OnTimeAdded;

            // Only show the UI when it has any seconds left.
            if (dreamAlarmClock.GetSecondsLeft() > 0f) {
                Show();
            }
        }

        if (slider) {
            slider.maxValue = ClockMaxSeconds;
        }
    }

    void Update() {
        // && binds tighter than ||: hide when there is no clock, or when no time is left and none
        // was ever added. Once time has been added, the clock stays visible at zero.
        if (!currentAlarmClock || !bAddedTimeAtleastOnce && (currentAlarmClock.GetSecondsLeft() <= 0f)) {
            Hide();
            return;
        }

        if (slider) {
            slider.value = currentAlarmClock.GetSecondsLeft();
        }

        if (animator) {
            animator.SetBool(animator_bInBadZone, currentAlarmClock.IsInBadArea());
        }
    }

    void LateUpdate() {
        if (!currentAlarmClock || currentAlarmClock.IsFailed()) {
            return;
        }

        // Update clock hands rotation
        float time = currentAlarmClock.GetSecondsLeft();
        Vector3 pos = new Vector3(0f, 0f, 0f);
        // The big hand turns 300 degrees per second left and the little hand a tenth of that, both
        // offset by 90; e.g. 2 seconds left gives -510 and 30 degrees.
        pos.z = 300f * -time;
        pos.z += 90f;
        bigHandTransform.localEulerAngles = pos;
        pos.z = 300f * (-time * 0.1f);
        pos.z += 90f;
        littleHandTransform.localEulerAngles = pos;

        pos.z = Mathf.Cos(Time.time * 30f) * 20f;
        hammerTransform.localEulerAngles = pos;
    }

    void OnRanOutOfTime(DreamAlarmClock alarmClock) {
        if (animator) {
            animator.SetTrigger(animator_tFail);   
        }
    }

    void OnTimeAdded(DreamAlarmClock alarmClock) {
        // Unity's overloaded check makes this false for a destroyed component, so a destroyed
        // clock is not shown.
        if (this) {
            bAddedTimeAtleastOnce = true;
            Show();
        }
    }
}
