/*
 * Runs the dug-up treasure sequence: a PlayableDirector timeline plays, and the object is
 * destroyed one second after the timeline's duration. Reward, reached through
 * TreasureDugChest.OnReward, launches the rewards given by SetRewards on the server, one every 0.1
 * seconds, fanned over a half circle. Networked copies start themselves in NetworkPost and are
 * destroyed through the network object on the server. Local copies are started by TreasureSpot
 * with Play(true) and use Object.Destroy.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Playables;

[RequireComponent(typeof(PlayableDirector))]
public class TreasureDug : HawkNetworkBehaviour
{
	[SerializeField]
	private Transform rewardSpawnTransform;

	[SerializeField]
	private float rewardForce = 10f;

	[EventRef]
	[SerializeField]
	private string timelineSound = "event:/Objects/TreasureJob/Objects_Treasure_Digging";

	[EventRef]
	[SerializeField]
	private string timelineSoundSting = "event:/Music/Stings/DiggingTreasure_Normal_Sting_1";

	private PlayableDirector director;

	private TreasureDugReward[] dugRewards;

	protected override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		Play(bLocal: false);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		AddressablesHelper.DestroyRelease(gameObject);
	}

	/// <summary>
	/// director.duration is a double in seconds, so a 4 s timeline is destroyed after 5 s.
	/// </summary>
	public void Play(bool bLocal)
	{
		director = GetComponent<PlayableDirector>();
		director.Play();
		if (bLocal)
		{
			Object.Destroy(gameObject, (float)(director.duration + 1.0));
		}
		else if (networkObject.IsServer())
		{
			networkObject.Destroy((float)(director.duration + 1.0));
		}
	}

	public void Reward()
	{
		StartCoroutine(RewardEnumerator());
	}

	public void PlayTimelineSound()
	{
		// The sounds play only when at least one player controller is within 20 units.
		if (UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, 20f, true).Count > 0)
		{
			if (!string.IsNullOrEmpty(timelineSound))
			{
				RuntimeManager.PlayOneShot(timelineSound, transform.position);
			}
			if (!string.IsNullOrEmpty(timelineSoundSting))
			{
				RuntimeManager.PlayOneShot(timelineSoundSting, transform.position);
			}
		}
	}

	private IEnumerator RewardEnumerator()
	{
		if (networkObject != null && networkObject.IsServer() && dugRewards != null && rewardSpawnTransform)
		{
			// The 180 degrees are split evenly: with 3 rewards percentPer is 60, so they are
			// rotated 60, 120 and 180 degrees about the spawn rotation's up axis. An empty array
			// gives an infinite step, but the loop body never runs.
			float percentPer = 180f / (float)dugRewards.Length;
			for (int i = 0; i < dugRewards.Length; i++)
			{
				TreasureDugReward treasureDugReward = dugRewards[i];
				if (treasureDugReward.dynamicObjectPrefab)
				{
					Quaternion rotation = rewardSpawnTransform.rotation;
					rotation *= Quaternion.AngleAxis((float)(i + 1) * percentPer, Vector3.up);
					// Each reward spawns at the spawn point with identity rotation; its velocity
					// is set in the spawn callback.
					NetworkPrefab.SpawnNetworkPrefab(treasureDugReward.dynamicObjectPrefab.gameObject, delegate(HawkNetworkBehaviour networkBehaviour)
					{
						if (networkBehaviour)
						{
							Rigidbody body = networkBehaviour.GetComponent<Rigidbody>();
							if (body)
							{
								// The rotated (0,1,1) launches 45 degrees up and forward at
								// rewardForce times √2, about 14.1 for the default 10.
								body.velocity = rotation * new Vector3(0f, 1f, 1f) * rewardForce;
							}
						}
					}, rewardSpawnTransform.position, Quaternion.identity, null, bUseChunkSystem: true, bSendTransform: false, bCheckChunk: false, bMarkAsReplaced: true);
				}
				yield return new WaitForSeconds(0.1f);
			}
		}
	}

	public void SetRewards(TreasureDugReward[] dugRewards)
	{
		this.dugRewards = dugRewards;
	}
}
