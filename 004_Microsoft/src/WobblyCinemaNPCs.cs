/*
 * Makes the crowd animators clap when the linked cinema player reports a finished movie,
 * subscribing once networking starts.
 */
using HawkNetworking;
using UnityEngine;

public class WobblyCinemaNPCs : HawkNetworkSubBehaviour {
	[SerializeField] private WobblyCinemaPlayer cinemaPlayer = null;
	[SerializeField] private WobblyAudioCameraTrigger visibleTrigger = null;
	[SerializeField] private Animator[] animators = null;
	
	public override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);
		
		cinemaPlayer.onMovieFinished += OnMovieFinished;
	}

	private void OnMovieFinished(WobblyCinemaPlayer cinemaPlayer) {
		// With no trigger assigned they always clap; otherwise only while a camera is inside it.
		if (!visibleTrigger || visibleTrigger.ContainsCameras()) {
			foreach (Animator animator in animators) {
				if (animator) {
					animator.SetTrigger("tClapping");
				}
			}
		}
	}
}
