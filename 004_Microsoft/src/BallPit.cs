/*
 * Plays impact particles while players move through a ball pit. Entering the trigger area starts
 * one coroutine per player, keyed in a dictionary, and leaving stops and removes it. The coroutine
 * plays an entry particle at the player's feet. Then, on every fixed update, it plays another
 * particle if the player moves faster than 2 units per second and a random 0.1–0.3 s gap has
 * passed since the last one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class BallPit : HawkNetworkBehaviour
{
	[SerializeField]
	private BaseParticle oneshotImpactParticlePrefab_FirstEnter;

	[SerializeField]
	private BaseParticle oneshotImpactParticlePrefab_After;

	[SerializeField]
	private WobblyPlayerCharacterTrigger ballPitArea;

	private Dictionary<PlayerCharacter, Coroutine> playingCoroutines = new Dictionary<PlayerCharacter, Coroutine>();

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		ballPitArea.onPlayerEnter += OnPlayerEnter;
		ballPitArea.onPlayerExit += OnPlayerExit;
	}

	private void OnPlayerEnter(PlayerCharacter playerCharacter)
	{
		// Dictionary.Add throws on a duplicate key, so a player must exit before entering again.
		this.playingCoroutines.Add(playerCharacter, StartCoroutine(this.BallPitPlayer(playerCharacter)));
	}

	private void OnPlayerExit(PlayerCharacter playerCharacter)
	{
		Coroutine coroutine;
		if (!this.playingCoroutines.TryGetValue(playerCharacter, out coroutine))
		{
			return;
		}
		StopCoroutine(coroutine);
		// Removing the entry allows the next Add for this player.
		this.playingCoroutines.Remove(playerCharacter);
	}

	private IEnumerator BallPitPlayer(PlayerCharacter playerCharacter)
	{
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		PlayerCharacterMovement movement = playerCharacter.GetPlayerCharacterMovement();
		// The first follow-up particle can come 0.1–0.3 s after the entry particle, and only if
		// the speed test also passes.
		float timeTillNext = UnityEngine.Random.Range(0.1f, 0.3f);
		float time = Time.time;
		if (oneshotImpactParticlePrefab_FirstEnter)
		{
			Vector3 matrix = movement.GetCenterFeetPosition();
			Quaternion hipRigidbody = movement.GetHipRigidbody().rotation;
			// Only the hip's yaw is used, so the particle stays upright whatever the ragdoll's
			// tilt.
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(oneshotImpactParticlePrefab_FirstEnter, matrix, Quaternion.AngleAxis(hipRigidbody.eulerAngles.y, Vector3.up), 1f, SoundRoom.None);
		}
		for (;;)
		{
			yield return fixedUpdate;
			// Ends the loop once the movement component is destroyed; the dictionary entry stays
			// until the exit event.
			if (!movement)
			{
				break;
			}
			Vector3 velocity = movement.GetVelocity();
			// sqrMagnitude > 4 means speed above 2. Example: velocity (1.5, 0, 1.5) gives 4.5,
			// which passes once 0.1–0.3 s have elapsed.
			if (velocity.sqrMagnitude > 4f && Time.time - time >= timeTillNext)
			{
				time = Time.time;
				timeTillNext = UnityEngine.Random.Range(0.1f, 0.3f);
				if (oneshotImpactParticlePrefab_After)
				{
					Vector3 matrix2 = movement.GetCenterFeetPosition();
					Quaternion hipRigidbody2 = movement.GetHipRigidbody().rotation;
					UnitySingleton<ParticleManager>.Instance.PopPlayPush(oneshotImpactParticlePrefab_After, matrix2, Quaternion.AngleAxis(hipRigidbody2.eulerAngles.y, Vector3.up), 1f, SoundRoom.None);
				}
			}
		}
		yield break;
	}
}
