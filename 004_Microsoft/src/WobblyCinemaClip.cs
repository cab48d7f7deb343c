/*
 * Holds one cinema clip: an addressable video and an optional sound event. Load starts an async
 * load at most once per handle; on success it gives the clip to the video player, plays it, starts
 * a sound instance at the player's position and calls onLoaded. Unload releases the handle, stops
 * the video and stops and releases the sound. SyncAudio moves the sound's timeline to the network
 * timestep minus a start timestamp, and GetDuration takes its length from the sound event.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;
using UnityEngine.Video;

[Serializable]
internal class WobblyCinemaClip {
	[SerializeField] private AssetReferenceT<VideoClip> clipRef = null;
	[SerializeField][EventRef] private string clipSound;

	private float duration;

	private AsyncOperationHandle<VideoClip> handle;
	
	private EventInstance eventInstance;

	public void Load(VideoPlayer videoPlayer, Action onLoaded, SoundRoomData soundRoom) {
		// A valid handle means a load is done or in progress, so a second Load does nothing until
		// Unload resets it.
		if (handle.IsValid()) {
			return;
		}

		if (clipRef != null && clipRef.RuntimeKeyIsValid()) {
			handle = Addressables.LoadAssetAsync<VideoClip>(clipRef);
			handle.Completed += x => {
				// If the load fails, onLoaded is never called.
				if (x.Status == AsyncOperationStatus.Succeeded) {
					if (videoPlayer) {
						videoPlayer.clip = x.Result; 
						videoPlayer.Play();

						// The validity check stops a second sound instance from being created
						// while one exists.
						if (!string.IsNullOrEmpty(clipSound) && !eventInstance.isValid()) {
							eventInstance = WobblySoundRoomManager.CreateInstance(soundRoom, clipSound);
							eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(videoPlayer.transform.position));
							eventInstance.start();
						}
					}
					
					onLoaded?.Invoke();
				}
			};
		}
	}

	public void Unload(VideoPlayer videoPlayer, SoundRoomData soundRoom) {
		if (!handle.IsValid()) {
			return;
		}
		
		Addressables.Release(handle);
		// Resetting to default makes IsValid false, so Load can run again.
		handle = default;

		if (videoPlayer) {
			videoPlayer.Stop();
			videoPlayer.clip = null;
		}

		if (eventInstance.isValid()) {
			eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
			eventInstance.clearHandle();
		}
	}

	public bool SyncAudio(ulong startTimestamp) {
		if (eventInstance.isValid()) {
			eventInstance.getPlaybackState(out PLAYBACK_STATE playbackState);
			if (playbackState == PLAYBACK_STATE.PLAYING) {
				// Example: timestep 15000 and start 12000 give a timeline position of 3000; this
				// is set only while the sound is playing.
				int timestamp = (int) (HawkNetworkManager.DefaultInstance.GetTimestep() - startTimestamp);
				eventInstance.setTimelinePosition(timestamp);
				return true;
			}
		}

		return false;
	}

	public float GetDuration() {
		// Cached after the first non-zero result; a zero length is looked up again on every call.
		// Example: 90500 ms gives 90.5.
		if (duration == 0.0f && !string.IsNullOrEmpty(clipSound)) {
			EventDescription eventDescription = RuntimeManager.GetEventDescription(clipSound);
			eventDescription.getLength(out int lengthMS);
			duration = lengthMS / 1000.0f;
		}
		return duration;
	}

	public EventInstance GetEventInstance() {
		return eventInstance;
	}
}
