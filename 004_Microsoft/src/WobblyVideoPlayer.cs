/*
 * Keeps a video in step across clients by seeking it to the network timestep modulo the clip
 * length. The player is turned off whenever no gameplay camera is within the visible distance.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Video;

[DisallowMultipleComponent]
[RequireComponent(typeof(VideoPlayer))]
public class WobblyVideoPlayer : HawkNetworkBehaviour
{
	private const float UpdateInterval = 0.1f;

	[SerializeField]
	private float visibleDistance = 50f;

	private VideoPlayer videoPlayer;

	private float time;

	protected override void Awake()
	{
		base.Awake();
		videoPlayer = GetComponent<VideoPlayer>();
	}

	private void Update()
	{
		// Visibility and seeking run at most once every 0.1 seconds.
		if (Time.time - time < UpdateInterval)
		{
			return;
		}
		time = Time.time;
		if (!videoPlayer)
		{
			return;
		}
		bool bVisible = false;
		Vector3 position = transform.position;
		UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(delegate(GameplayCamera x)
		{
			bVisible = bVisible || Vector3.Distance(position, x.transform.position) <= visibleDistance;
		});
		if (bVisible)
		{
			videoPlayer.enabled = true;
			// The timestep is divided by 1000 and treated as milliseconds: at 125000 with a
			// 60-second clip, the video seeks to 5 seconds.
			float elapsedSeconds = (float)HawkNetworkManager.DefaultInstance.GetTimestep() / 1000f;
			float clipLength = (float)videoPlayer.length;
			videoPlayer.time = elapsedSeconds % clipLength;
		}
		else
		{
			videoPlayer.enabled = false;
		}
	}
}
