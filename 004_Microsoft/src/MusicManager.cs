/*
 * Owns one FMOD music event that persists across scenes and decides what it plays. Callers queue
 * tracks under a handle in musicPlaying, whose first entry is the one playing. A forced request
 * jumps the queue and signals the running track through the Music_Job parameter. A coroutine
 * switches tracks once a timeline marker named End sets a static flag. With nothing queued,
 * PlayDefault plays a scene MusicOverride or fades the music out. A stack of entered world
 * locations drives a global location parameter, and load events reset job state and locations
 * after each load.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Queue entry pairing the caller's handle, compared by reference, with the track it asked for.
/// </summary>
public struct MusicPlayingData
{
    public readonly object handle;
    public readonly MusicController musicController;

    public MusicPlayingData(object handle, MusicController musicController)
    {
        this.handle = handle;
        this.musicController = musicController;
    }
}
[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.PersistsBetweenScenes, false, "", false, true)]
public class MusicManager : UnitySingleton<MusicManager>
{
    /// <summary>
    /// Sent as a number to the playing event's Music_Job parameter.
    /// </summary>
    public enum MusicJobState : byte
    {
        Active = 0,
        Failed = 1,
        Success = 2,
        Cancelled = 3
    }

    /// <summary>
    /// Written by the FMOD callback, which may run off the main thread, and read by the switching
    /// coroutine; volatile keeps that read current.
    /// </summary>
    private static volatile bool MUSIC_END = false;

    [FMODUnity.ParamRef]
    private string worldLocationParameter = "Music_WorldLocation";

    private FMOD.Studio.EventInstance musicInstance;

    private List<MusicPlayingData> musicPlaying = new List<MusicPlayingData>();

    private List<MusicWorldLocationController> insideWorldLocations = new List<MusicWorldLocationController>();

    private Coroutine playNextMusicCoroutine;

    private MusicControllerParametersData currentParametersData;

    private MusicController currentMusicController;

    protected override void Awake()
    {
        base.Awake();
        // No controller is current yet, so this falls through to PlayDefault.
        RestartMusicInstance();
    }

    private void Start()
    {
        OnLoadingComplete();
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        OnPreLoadActiveScene(null);
    }

    private void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
    {
        // Removing before adding keeps a single subscription however often this runs.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        HawkSceneManager.onFinishedAllSceneLoadingAsync += OnLoadingComplete;

        if (UILoadingCanvas.Instance)
        {
            UILoadingCanvas.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
            UILoadingCanvas.Instance.onLoadingScreenHide += OnLoadingComplete_Internal;
        }

        // If loading already finished and no loading screen is up, no event would fire, so
        // completion runs now.
        if (HawkSceneManager.HasFinishedAllSceneAsyncLoading() && !UILoadingCanvas.Instance.IsShowingLoading())
        {
            OnLoadingComplete();
        }
    }

    /// <summary>
    /// Static and marked as a P/Invoke callback so native code can call it on AOT builds; it can
    /// only report through the static flag.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(FMOD.Studio.EVENT_CALLBACK))]
    private static FMOD.RESULT MusicCallbackStatic(FMOD.Studio.EVENT_CALLBACK_TYPE type, IntPtr instancePtr, IntPtr parameterPtr)
    {
        if (type == FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER)
        {
            var parameter = (FMOD.Studio.TIMELINE_MARKER_PROPERTIES)System.Runtime.InteropServices.Marshal.PtrToStructure(parameterPtr, typeof(FMOD.Studio.TIMELINE_MARKER_PROPERTIES));
            if (parameter.name == "End")
            {
                MUSIC_END = true;
            }
        }

        // Other marker names and callback types are ignored.
        return FMOD.RESULT.OK;
    }

    private void OnEnable()
    {
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
    }

    private void OnDisable()
    {
        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        if (UILoadingCanvas.InstanceExists)
        {
            UILoadingCanvas.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
        }
    }

    private void OnLoadingComplete()
    {
        // One-shot: the hook is dropped each time it fires and re-added by the next pre-load.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        OnLoadingComplete_Internal();
    }

    private void OnLoadingComplete_Internal()
    {
        // Forces Cancelled onto whatever is playing, then clears the location stack and sets the
        // location parameter to 0.
        SetJobState(null, MusicJobState.Cancelled, true);
        insideWorldLocations.Clear();
        SetWorldLocation_Internal(null);

        // While the loading screen is up the hide subscription stays, so this reruns when it
        // closes; only then does default music start.
        if (UILoadingCanvas.InstanceExists && UILoadingCanvas.Instance.IsShowingLoading())
        {
            return;
        }

        if (UILoadingCanvas.InstanceExists)
        {
            UILoadingCanvas.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
        }

        PlayDefault();
    }

    public void PlayDefault(bool bForce = false)
    {
        // A scene override plays through PlayMusic with a null handle.
        MusicOverride musicOverride = FindObjectOfType<MusicOverride>();
        if (musicOverride)
        {
            musicOverride.Play(this, bForce);
        }
        else
        {
            if (musicInstance.isValid())
            {
                musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                musicInstance.release();
                musicInstance.clearHandle();
            }
        }
    }

    public void RestartMusicInstance()
    {
        // Clearing the handle makes Apply create and start a fresh event for the current
        // controller.
        if (musicInstance.isValid())
        {
            musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            musicInstance.release();
            musicInstance.clearHandle();
        }

        if (currentMusicController != null)
        {
            PlayMusic_Internal(currentMusicController);
        }
        else
        {
            PlayDefault();
        }
    }

    public void PlayMusic(object handle, MusicController music, bool bForce = false)
    {
        int count = musicPlaying.Count;
        // Handle-less requests bypass the queue and play only when nothing is queued or when
        // forced.
        if(handle == null)
        {
            if (count == 0 | bForce)
            {
                PlayMusic_Internal(music);
            }

            return;
        }

        MusicPlayingData data = new MusicPlayingData(handle, music);

        if (count > 0)
        {
            if (bForce)
            {
                // The new entry becomes the head, so Cancelled sent under its handle reaches the
                // playing track. The studio update pushes that out now, and the coroutine swaps
                // tracks at the End marker; queue [A] plus forced B gives [B, A].
                musicPlaying.Insert(0, data);

                if (playNextMusicCoroutine != null)
                {
                    StopCoroutine(playNextMusicCoroutine);
                }
                SetJobState(data.handle, MusicJobState.Cancelled, false);
                FMODUnity.RuntimeManager.StudioSystem.update();
                playNextMusicCoroutine = StartCoroutine(ForcePlayNextMusic());
            }
            else
            {
                // Waits behind the head until earlier entries are stopped.
                musicPlaying.Add(data);
            }
        }
        else
        {
            // Empty queue: this entry is the head and starts at once.
            musicPlaying.Add(data);
            PlayMusic_Internal(music);
        }
    }

    private void PlayMusic_Internal(MusicController musicController)
    {
        currentMusicController = musicController;
        // A null controller means silence: the event fades out and is released.
        if (musicController == null)
        {
            musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            musicInstance.release();
            musicInstance.clearHandle();
            return;
        }

        bool bCreatedNewEvent;
        musicController.Apply(
            ref musicInstance,
            ref currentParametersData,
            out bCreatedNewEvent);

        if (bCreatedNewEvent)
        {
            // For a new event the location stack's top is reapplied and the End callback attached.
            // Any End flag left from the old event is cleared so it cannot trigger a switch.
            if (insideWorldLocations.Count > 0)
            {
                SetWorldLocation_Internal(insideWorldLocations[insideWorldLocations.Count - 1]);
            }

            musicInstance.setCallback(MusicCallbackStatic, FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER);
            MUSIC_END = false;
        }
    }

    public void StopMusic(object handle, bool bPlayNextInQueue = true)
    {
        bool bRemovedCurrent = false;
        for (int i = 0; i < musicPlaying.Count; i++)
        {
            // Only the first match is removed; removing an entry behind the head leaves playback
            // unchanged.
            if (musicPlaying[i].handle == handle)
            {
                musicPlaying.RemoveAt(i);
                bRemovedCurrent = i == 0;
                break;
            }
        }

        // Only removing the head moves on: the next entry waits for the End marker, or default
        // music plays if the queue is empty.
        if (bRemovedCurrent && bPlayNextInQueue)
        {
            if (playNextMusicCoroutine != null)
            {
                StopCoroutine(playNextMusicCoroutine);
            }
            playNextMusicCoroutine = StartCoroutine(ForcePlayNextMusic());
        }
    }

    private IEnumerator ForcePlayNextMusic()
    {
        if (musicPlaying.Count > 0)
        {
            // The queue is checked again after the wait because it may have emptied; then nothing
            // new starts.
            yield return new WaitUntil(() => { return MUSIC_END; });
            MUSIC_END = false;
            if (musicPlaying.Count > 0)
            {
                MusicPlayingData currentData = musicPlaying[0];
                SetJobState(currentData.handle, MusicJobState.Active, false);
                PlayMusic_Internal(currentData.musicController);
            }
        }
        else
        {
            PlayDefault();
        }
        playNextMusicCoroutine = null;
    }

    public void SetJobState(object handle, MusicJobState musicJob, bool bForce = false)
    {
        if (!musicInstance.isValid())
        {
            return;
        }

        // Applies when nothing is queued, when the handle owns the head, or when forced; other
        // callers' states are dropped.
        if (musicPlaying.Count == 0 || musicPlaying[0].handle == handle || bForce)
        {
            musicInstance.setParameterByName("Music_Job", (byte)musicJob);
        }
    }

    public void SetWorldLocation(MusicWorldLocationController worldLocation)
    {
        // Writes the parameter without touching the stack, so RevertWorldLocation can later
        // restore the stack top.
        SetWorldLocation_Internal(worldLocation);
    }

    public void SetParameterByName(string parameterName, float value)
    {
        if (!musicInstance.isValid())
        {
            return;
        }

        musicInstance.setParameterByName(parameterName, value);
    }

    public void RevertWorldLocation()
    {
        if(insideWorldLocations.Count > 0)
        {
            SetWorldLocation_Internal(insideWorldLocations[insideWorldLocations.Count - 1]);
        }
        else
        {
            SetWorldLocation_Internal(null);
        }
    }

    public void InsideWorldLocation(MusicWorldLocationController worldLocation)
    {
        // Entries form a stack: enter A, enter B applies B, leave B returns to A.
        insideWorldLocations.Add(worldLocation);
        SetWorldLocation_Internal(worldLocation);
    }

    public void OutsideWorldLocation(MusicWorldLocationController worldLocation)
    {
        // Removes the first matching entry, which may not be the top; the top is then reapplied,
        // or 0 when empty.
        insideWorldLocations.Remove(worldLocation);
        if (insideWorldLocations.Count > 0)
        {
            SetWorldLocation_Internal(insideWorldLocations[insideWorldLocations.Count - 1]);
        }
        else
        {
            SetWorldLocation_Internal(null);
        }
    }

    private void SetWorldLocation_Internal(MusicWorldLocationController worldLocation)
    {
        // The parameter is global on the studio system, yet it is written only while a music event
        // exists; an invalid location writes 0.
        if (!musicInstance.isValid())
        {
            return;
        }

        if (worldLocation != null && worldLocation.IsValid())
        {
            int idx = worldLocation.GetLocationIndex();
            FMODUnity.RuntimeManager.StudioSystem.setParameterByName(worldLocationParameter, idx);
        }
        else
        {
            FMODUnity.RuntimeManager.StudioSystem.setParameterByName(worldLocationParameter, 0);
        }
    }

    private void OnDestroy()
    {
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        if (musicInstance.isValid())
        {
            // Stops with no fade-out, then releases.
            musicInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            musicInstance.release();
        }
    }

    public bool IsMusicPlaying()
    {
        // Counts queued handles only; music played with a null handle is not counted.
        return musicPlaying.Count > 0;
    }
}
