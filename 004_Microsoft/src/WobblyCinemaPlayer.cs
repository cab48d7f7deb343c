/*
 * A networked cinema screen. On the server, ServerClipRunner cycles through the clips and sends
 * each peer the clip index and the network timestep at which it started; ClientSetClip, which has
 * no server check, switches screen emission, ambient colour and shown objects between playing and
 * idle. The video itself is loaded only while a gameplay camera is inside visibleTrigger, and on
 * loading it is seeked to the time elapsed since that timestep. currentClipIndex and
 * startTimestamp are shared by the RPC handler, the camera callbacks and audio syncing. Each
 * entering camera mutes general ambience and each exit unmutes it.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine.Video;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class WobblyCinemaPlayer : HawkNetworkBehaviour
{
	/// <summary>
	/// Raised on every peer that receives the finished RPC from the server.
	/// </summary>
	public event Action<WobblyCinemaPlayer> onMovieFinished;

	private static int ShaderPropertyID_Emission = Shader.PropertyToID("_Emission");

	private static int ShaderPropertyID_On = Shader.PropertyToID("_On");

	private byte RPC_CLIENT_SET_CLIP;

	private byte RPC_CLIENT_MOVIE_FINISHED;

	[Header("Cinema")]
	[SerializeField]
	private VideoPlayer videoPlayer;

	[SerializeField]
	private WobblyCinemaClip[] cinemaClips;

	[SerializeField]
	private WobblyAudioCameraTrigger visibleTrigger;

	[SerializeField]
	private SoundRoomData soundRoom;

	[SerializeField]
	private Renderer[] screenRenderers;

	[SerializeField]
	private float playingEmission = 3f;

	[SerializeField]
	private float normalEmission;

	[Header("Ambient")]
	[SerializeField]
	private AmbientTrigger ambientTrigger;

	[SerializeField]
	private Color playingAmbient;

	[SerializeField]
	private Color normalAmbient;

	[Header("Misc")]
	[SerializeField]
	private GameObject[] showWhenPlaying;

	[SerializeField]
	private GameObject[] showWhenNotPlaying;

	[SerializeField]
	private PlayerVisibilityRenderer showWhenPlayingVis;

	/// <summary>
	/// Set only from ClientSetClip; every use checks it against cinemaClips.Length first.
	/// </summary>
	private byte currentClipIndex;

	/// <summary>
	/// Network timestep at which the current clip began; OnMovieLoaded treats the difference from
	/// it as milliseconds.
	/// </summary>
	private ulong startTimestamp;

	private bool bPlayingVideo;

	private MaterialPropertyBlock propertyBlock;

	private Coroutine serverClipRunner_Coroutine;

	private Coroutine blendScreenColor_Coroutine;

	private Coroutine syncAudio_Coroutine;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_CLIP = networkObject.RegisterRPC(ClientSetClip, RPCValidateMask.Server);
		RPC_CLIENT_MOVIE_FINISHED = networkObject.RegisterRPC(ClientMovieFinished, RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		propertyBlock = new MaterialPropertyBlock();
	}

	protected override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		if (networkObject.IsServer() && serverClipRunner_Coroutine == null)
		{
			// Only the server runs the schedule, starting from a random clip; Random.Range with
			// ints excludes the upper bound, so the index is 0 to Length - 1.
			serverClipRunner_Coroutine = StartCoroutine(ServerClipRunner((byte)UnityEngine.Random.Range(0, cinemaClips.Length)));
		}
		// Cameras already inside the trigger are handled once here, and the events are then
		// subscribed for later changes.
		if (visibleTrigger.ContainsCameras())
		{
			OnFirstCameraEntered_VisibleTrigger(visibleTrigger.GetGameplayCameras().First());
		}
		foreach (GameplayCamera gameplayCamera in visibleTrigger.GetGameplayCameras())
		{
			OnCameraEntered(gameplayCamera);
		}
		visibleTrigger.onCameraEntered += OnCameraEntered;
		visibleTrigger.onCameraExited += OnCameraExited;
		visibleTrigger.onFirstCameraEntered += OnFirstCameraEntered_VisibleTrigger;
		visibleTrigger.onLastCameraExited += OnLastCameraExited_VisibleTrigger;
	}

	public void ServerNextMovie()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			if (serverClipRunner_Coroutine != null)
			{
				StopCoroutine(serverClipRunner_Coroutine);
			}
			// Restarting the runner sends the new clip at once; a byte wrap such as 255 + 1 = 0 is
			// then taken modulo the clip count inside the runner.
			serverClipRunner_Coroutine = StartCoroutine(ServerClipRunner((byte)(currentClipIndex + 1)));
		}
	}

	private void OnCameraEntered(GameplayCamera gameplayCamera)
	{
		if (showWhenPlayingVis)
		{
			showWhenPlayingVis.Show(gameplayCamera.GetPlayerController());
		}
		// Muting is counted per camera: OnCameraExited unmutes once per exit, and OnDestroy
		// unmutes once per camera still inside.
		UnitySingleton<GenAmbMuteManager>.Instance.Mute(this);
	}

	private void OnCameraExited(GameplayCamera gameplayCamera)
	{
		if (showWhenPlayingVis)
		{
			showWhenPlayingVis.Hide(gameplayCamera.GetPlayerController());
		}
		UnitySingleton<GenAmbMuteManager>.Instance.Unmute(this);
	}

	private void OnFirstCameraEntered_VisibleTrigger(GameplayCamera gameplayCamera)
	{
		if (cinemaClips != null && cinemaClips.Length != 0 && cinemaClips.Length > currentClipIndex)
		{
			// Loading happens only when the first camera enters; OnMovieLoaded then seeks to the
			// shared start time.
			cinemaClips[currentClipIndex].Load(videoPlayer, OnMovieLoaded, soundRoom);
		}
	}

	private void OnMovieLoaded()
	{
		// Example: timestep 125000 with a start of 120000 gives 5000 ms, so the video is set to
		// 5.0 s and the FMOD timeline to 5000 ms.
		int elapsedMs = (int)(HawkNetworkManager.DefaultInstance.GetTimestep() - startTimestamp);
		float time = elapsedMs / 1000f;
		videoPlayer.time = time;
		if (cinemaClips != null && cinemaClips.Length > currentClipIndex)
		{
			FMOD.Studio.EventInstance eventInstance = cinemaClips[currentClipIndex].GetEventInstance();
			if (eventInstance.isValid())
			{
				eventInstance.setTimelinePosition(elapsedMs);
			}
		}
		// Any previous sync pass is stopped so only one polls the clip at a time.
		if (syncAudio_Coroutine != null)
		{
			StopCoroutine(syncAudio_Coroutine);
		}
		syncAudio_Coroutine = StartCoroutine(SyncAudioUpdate());
	}

	/// <summary>
	/// Polls SyncAudio each frame until it reports success, waits half a second, then runs the same
	/// polling once more.
	/// </summary>
	private IEnumerator SyncAudioUpdate()
	{
		if (cinemaClips != null && cinemaClips.Length > currentClipIndex)
		{
			WobblyCinemaClip wobblyCinemaClip = cinemaClips[currentClipIndex];
			if (wobblyCinemaClip != null)
			{
				while (!wobblyCinemaClip.SyncAudio(startTimestamp))
				{
					yield return null;
				}
			}
		}
		yield return new WaitForSeconds(0.5f);
		if (cinemaClips != null && cinemaClips.Length > currentClipIndex)
		{
			WobblyCinemaClip wobblyCinemaClip2 = cinemaClips[currentClipIndex];
			if (wobblyCinemaClip2 != null)
			{
				while (!wobblyCinemaClip2.SyncAudio(startTimestamp))
				{
					yield return null;
				}
			}
		}
	}

	private void OnLastCameraExited_VisibleTrigger(GameplayCamera gameplayCamera)
	{
		if (cinemaClips != null && cinemaClips.Length != 0 && cinemaClips.Length > currentClipIndex)
		{
			// With no camera left inside, the clip is unloaded; the next first entry loads it
			// again.
			cinemaClips[currentClipIndex].Unload(videoPlayer, soundRoom);
		}
	}

	/// <summary>
	/// Lerps emission from its current value to the target over the given seconds and ramps _On
	/// from 0 to 1 or from 1 to 0. Example: with seconds = 2, one second in, progress is 0.5,
	/// emission is halfway and _On is 0.5.
	/// </summary>
	private IEnumerator BlendScreenColor(float targetEmission, float seconds, bool bOn)
	{
		float time = Time.time;
		float progress = 0f;
		// The start value comes from the shared block, which holds what the previous blend last
		// wrote.
		float currentEmission = propertyBlock.GetFloat(ShaderPropertyID_Emission);
		while (progress <= 1f)
		{
			yield return null;
			progress = (Time.time - time) / seconds;
			float emission = Mathf.Lerp(currentEmission, targetEmission, progress);
			float onFraction;
			if (bOn)
			{
				onFraction = progress;
			}
			else
			{
				onFraction = 1f - progress;
			}
			if (screenRenderers == null)
			{
				continue;
			}
			foreach (Renderer screenRenderer in screenRenderers)
			{
				// Reading each renderer's block first keeps its other properties while emission
				// and _On are overwritten.
				screenRenderer.GetPropertyBlock(propertyBlock);
				propertyBlock.SetFloat(ShaderPropertyID_Emission, emission);
				propertyBlock.SetFloat(ShaderPropertyID_On, onFraction);
				screenRenderer.SetPropertyBlock(propertyBlock);
			}
		}
	}

	/// <summary>
	/// One cycle: announce the clip as playing, wait its duration plus 1 s, send finished, advance
	/// the index, wait 1 s, announce idle, wait 10 s. Example: a 90 s clip gives a 102 s cycle.
	/// </summary>
	private IEnumerator ServerClipRunner(byte clipIndex)
	{
		WaitForSeconds second = new WaitForSeconds(1f);
		WaitForSeconds notPlayingTime = new WaitForSeconds(10f);
		// Wraps the requested index; with 4 clips, 5 becomes 1.
		clipIndex = (byte)(clipIndex % cinemaClips.Length);
		while (true)
		{
			// Payload order (playing flag, index, timestep) is the order ClientSetClip reads it
			// in.
			networkObject.SendRPC(RPC_CLIENT_SET_CLIP, true, RPCRecievers.All, true, clipIndex, HawkNetworkManager.DefaultInstance.GetTimestep());
			yield return new WaitForSeconds(cinemaClips[clipIndex].GetDuration() + 1f);
			networkObject.SendRPC(RPC_CLIENT_MOVIE_FINISHED, RPCRecievers.All);
			clipIndex++;
			clipIndex = (byte)(clipIndex % cinemaClips.Length);
			yield return second;
			// The idle message carries only false; the idle branch of ClientSetClip reads nothing
			// more.
			networkObject.SendRPC(RPC_CLIENT_SET_CLIP, true, RPCRecievers.All, false);
			yield return notPlayingTime;
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Unloads the clip, then gives back one mute for each camera still inside.
		if (cinemaClips != null && cinemaClips.Length > currentClipIndex)
		{
			cinemaClips[currentClipIndex].Unload(videoPlayer, soundRoom);
		}
		if (UnitySingleton<GenAmbMuteManager>.InstanceExists)
		{
			foreach (GameplayCamera gameplayCamera in visibleTrigger.GetGameplayCameras())
			{
				UnitySingleton<GenAmbMuteManager>.GetRawInstance().Unmute(this);
			}
		}
	}

	private void ClientMovieFinished(HawkNetReader reader, HawkRPCInfo info)
	{
		if (this.onMovieFinished != null)
		{
			this.onMovieFinished(this);
		}
	}

	private void ClientSetClip(HawkNetReader reader, HawkRPCInfo info)
	{
		// The previous clip is unloaded and its coroutines are stopped before the new index is
		// read.
		if (cinemaClips != null && cinemaClips.Length != 0 && cinemaClips.Length > currentClipIndex)
		{
			cinemaClips[currentClipIndex].Unload(videoPlayer, soundRoom);
		}
		if (syncAudio_Coroutine != null)
		{
			StopCoroutine(syncAudio_Coroutine);
		}
		if (blendScreenColor_Coroutine != null)
		{
			StopCoroutine(blendScreenColor_Coroutine);
		}
		bPlayingVideo = reader.ReadBoolean();
		if (bPlayingVideo)
		{
			if (ambientTrigger)
			{
				ambientTrigger.SetAmbientColor(playingAmbient);
			}
			// The screen brightens over 2 seconds when playing starts and dims over 1 second when
			// it stops.
			blendScreenColor_Coroutine = StartCoroutine(BlendScreenColor(playingEmission, 2f, true));
			currentClipIndex = reader.ReadByte();
			startTimestamp = reader.ReadUInt64();
			// With no camera inside, nothing is loaded now; OnFirstCameraEntered_VisibleTrigger
			// loads the clip later.
			if (visibleTrigger.ContainsCameras() && cinemaClips != null && cinemaClips.Length != 0 && cinemaClips.Length > currentClipIndex)
			{
				cinemaClips[currentClipIndex].Load(videoPlayer, OnMovieLoaded, soundRoom);
			}
			if (showWhenPlayingVis)
			{
				showWhenPlayingVis.SetGlobalVisible(true);
			}
			if (showWhenPlaying != null)
			{
				foreach (GameObject shownObject in showWhenPlaying)
				{
					shownObject.SetActive(true);
				}
			}
			if (showWhenNotPlaying == null)
			{
				// The return only skips the remaining loop when the array is null; nothing follows
				// it.
				return;
			}
			foreach (GameObject shownObject in showWhenNotPlaying)
			{
				shownObject.SetActive(false);
			}
		}
		else
		{
			blendScreenColor_Coroutine = StartCoroutine(BlendScreenColor(normalEmission, 1f, false));
			if (ambientTrigger)
			{
				ambientTrigger.SetAmbientColor(normalAmbient);
			}
			if (showWhenPlayingVis)
			{
				showWhenPlayingVis.SetGlobalVisible(false);
			}
			if (showWhenPlaying != null)
			{
				foreach (GameObject shownObject in showWhenPlaying)
				{
					shownObject.SetActive(false);
				}
			}
			if (showWhenNotPlaying == null)
			{
				return;
			}
			foreach (GameObject shownObject in showWhenNotPlaying)
			{
				shownObject.SetActive(true);
			}
		}
	}
}
