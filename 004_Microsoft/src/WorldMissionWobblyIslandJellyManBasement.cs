/*
 * Holds the basement's progress as flags and two counters in one save-data object, with a getter
 * and a one-shot setter for each step. Each setter returns early once its step is done, so its
 * event fires at most once. Otherwise it updates the data, raises the step's event if it has one,
 * and calls SaveMission. The two counters stop at goals set in the inspector and fire their event
 * on the increment that reaches the goal. The jelly car scene is a timed coroutine whose running
 * state is not saved.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The jelly man's basement: unlock the basement, the intro, place all the wheels, the engine
/// room, place the engine, deliver jellies by hand and then on the conveyor, build the jelly car,
/// place the steering wheel and watch the jelly car drive. Each step is saved with the mission and
/// raises its event so the basement pieces update.
/// </summary>
public class WorldMissionWobblyIslandJellyManBasement : WorldMission
{
    /// <summary>
    /// Hand deliveries needed; compared with &gt;= against the saved count, so lowering it below a
    /// saved count marks the step done at once.
    /// </summary>
    [SerializeField]
    private int jellysToDeliver = 5;

    /// <summary>
    /// Conveyor deliveries needed; HasDeliveredJellysConveyor adds any pending ones before
    /// comparing.
    /// </summary>
    [SerializeField]
    private int jellysToDeliverInConveyor = 5;

    /// <summary>
    /// Length of the jelly car scene, waited with WaitForSeconds and so measured in scaled game
    /// time.
    /// </summary>
    [SerializeField]
    private float jellyCarCutsceneSeconds = 5.0f;

    public Action onPlacedAllWheels;
    public Action onPlacedAllWheelsDialogPlayed;
    public Action onEnginePlaced;
    public Action onJelliesDelivered;
    public Action onJelliesDeliveredDialogPlayed;
    public Action onDeliveredJelliesConveyor;
    public Action onPostJellyDeliveredInConveyorCompleted;
    public Action onJellyCarBuilt;
    public Action onSteeringWheelPlaced;

    private MissionJellyManBasementData data = new MissionJellyManBasementData();
    /// <summary>
    /// Set when the cutscene starts and cleared when it ends; it is kept only in memory.
    /// </summary>
    private Coroutine jellyCarCutsceneCoroutine;

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    public bool HasUnlockedBasement() { return data.bUnlockedBasement; }
    public bool HasCompletedBasementIntro() { return data.bBasementIntro; }
    public bool HasPlacedAllWheels() { return data.bPlacedAllWheels; }
    public bool HasPlacedWheelsDialogPlayed() { return data.bPlacedWheelsDialogPlayed; }
    public bool HasCompletedEngineRoomIntro() { return data.bEngineRoomIntro; }
    public bool HasPlacedEngine() { return data.bHasPlacedEngine; }
    public bool HasDeliveredJellys() { return data.jellysDeliveredCount >= jellysToDeliver; }
    public bool HasPlayedJellysDeliveredDialog() { return data.bJellysDeliveredDialog; }
    public bool HasCompletedPostDeliveredJelliesConveyor() { return data.bPostJellyDeliveredInConveyorComplete; }
    public bool IsJellyCarBuilt() { return data.bIsJellyCarBuilt; }
    public bool HasPlacedSteeringWheel() { return data.bHasPlacedSteeringWheel; }

    /// <summary>
    /// True once the conveyor deliveries, plus the given ones still on their way, reach the goal.
    /// </summary>
    public bool HasDeliveredJellysConveyor(int pendingJellys = 0)
    {
        // pendingJellys lets a caller count deliveries still in flight: 3 saved plus 2 pending
        // against a goal of 5 gives true.
        return data.jellysDeliveredInConveyor + pendingJellys >= jellysToDeliverInConveyor;
    }

    public bool IsPlayingJellyCarCutscene()
    {
        return jellyCarCutsceneCoroutine != null;
    }

    public void UnlockBasement()
    {
        if (data.bUnlockedBasement)
        {
            return;
        }
        data.bUnlockedBasement = true;
        // Unlocking the basement is the step that starts this mission.
        StartMissionIfNotAlready();
        SaveMission();
    }

    public void CompleteBasementIntro()
    {
        if (data.bBasementIntro)
        {
            return;
        }
        data.bBasementIntro = true;
        SaveMission();
    }

    public void PlacedAllWheels()
    {
        if (data.bPlacedAllWheels)
        {
            return;
        }
        data.bPlacedAllWheels = true;
        onPlacedAllWheels?.Invoke();
        SaveMission();
    }

    public void PlacedWheelsDialogPlayed()
    {
        if (data.bPlacedWheelsDialogPlayed)
        {
            return;
        }
        data.bPlacedWheelsDialogPlayed = true;
        onPlacedAllWheelsDialogPlayed?.Invoke();
        SaveMission();
    }

    public void CompleteEngineRoomIntro()
    {
        if (data.bEngineRoomIntro)
        {
            return;
        }
        data.bEngineRoomIntro = true;
        SaveMission();
    }

    public void PlacedEngine()
    {
        if (data.bHasPlacedEngine)
        {
            return;
        }
        data.bHasPlacedEngine = true;
        onEnginePlaced?.Invoke();
        SaveMission();
    }

    public void IncrementJellyDeliveredCount()
    {
        // Once the goal is met, further calls change nothing, so this method never pushes the
        // count past jellysToDeliver; with a goal of 0 it returns here every time and
        // onJelliesDelivered never fires.
        if (HasDeliveredJellys())
        {
            return;
        }
        data.jellysDeliveredCount++;
        // Tested again after the increment so the event fires only on the call that reaches the
        // goal: from 4 to 5 with a goal of 5.
        if (HasDeliveredJellys())
        {
            onJelliesDelivered?.Invoke();
        }
        SaveMission();
    }

    public void PlayedJellysDeliveredDialog()
    {
        if (data.bJellysDeliveredDialog)
        {
            return;
        }
        data.bJellysDeliveredDialog = true;
        onJelliesDeliveredDialogPlayed?.Invoke();
        SaveMission();
    }

    public void IncrementJellyConveyorDeliveredCount()
    {
        // Same pattern as the hand count, with no pending jellies: going from 4 to 5 with a goal
        // of 5 raises onDeliveredJelliesConveyor once.
        if (HasDeliveredJellysConveyor())
        {
            return;
        }
        data.jellysDeliveredInConveyor++;
        if (HasDeliveredJellysConveyor())
        {
            onDeliveredJelliesConveyor?.Invoke();
        }
        SaveMission();
    }

    public void CompletePostDeliveredJelliesConveyor()
    {
        if (data.bPostJellyDeliveredInConveyorComplete)
        {
            return;
        }
        data.bPostJellyDeliveredInConveyorComplete = true;
        onPostJellyDeliveredInConveyorCompleted?.Invoke();
        SaveMission();
    }

    public void CompleteBuiltJellyCar()
    {
        if (data.bIsJellyCarBuilt)
        {
            return;
        }
        data.bIsJellyCarBuilt = true;
        onJellyCarBuilt?.Invoke();
        SaveMission();
    }

    public void PlacedSteeringWheel()
    {
        if (data.bHasPlacedSteeringWheel)
        {
            return;
        }
        data.bHasPlacedSteeringWheel = true;
        onSteeringWheelPlaced?.Invoke();
        SaveMission();
    }

    /// <summary>
    /// Plays the jelly car driving scene; IsPlayingJellyCarCutscene is true until it ends.
    /// </summary>
    public void PlayJellyCarCutscene()
    {
        // A call while the scene is running is ignored rather than restarting the timer.
        if (jellyCarCutsceneCoroutine == null)
        {
            jellyCarCutsceneCoroutine = StartCoroutine(JellyCarCutscene());
        }
    }

    private IEnumerator JellyCarCutscene()
    {
        yield return new WaitForSeconds(jellyCarCutsceneSeconds);
        // Clearing the field ends IsPlayingJellyCarCutscene and lets a later call play the scene
        // again.
        jellyCarCutsceneCoroutine = null;
    }
}
