/*
 * Runs a server-side minigame. Play lights every BurningFlame under the globe, spins the globe and
 * waits up to playTime seconds for players to put the flames out. Each extinguished flame lowers
 * firesBurning and sends a sound RPC to the owners of players within playerRadius. When the count
 * reaches zero, every RewardData rewards those players and the game ends early. The touch button
 * stays off during the game, and the flames are unhooked and stopped at the end either way.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class LabGlobe : HawkNetworkBehaviour {
	private byte RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND;

	[SerializeField]
	private Vector3 rotateAxis = Vector3.up;
	[SerializeField]
	private float rotationSpeed;
	[SerializeField]
	private Transform globeTransform;
	[SerializeField]
	private TouchButtonSet touchButton;

	[SerializeField]
	private float playTime = 20f;

	[SerializeField]
	private float playerRadius = 20f;

	[SerializeField]
	private RewardData[] rewardDatas;

	[SerializeField]
	[FMODUnity.EventRef]
	private string fireTakenOutSound = "event:/UI/UI_FireExtinguished";

	private Coroutine startMinigameCoroutine;
	private int firesBurning = 0;

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND = networkObject.RegisterRPC(ClientPlayFireTakenOutSound);
	}

	public void Play() {
		if(networkObject == null || !networkObject.IsServer()) {
			return;
		}

		// The coroutine handle works as a lock: calling Play while a game runs does nothing until
		// the handle is cleared at the end.
		if(startMinigameCoroutine == null) {
			startMinigameCoroutine = StartCoroutine(StartMinigame());
		}
	}

	private IEnumerator StartMinigame() {
		if(!globeTransform) {
			yield break;
		}

		if(touchButton) {
			touchButton.SetOn(false);
		}

		float time = Time.fixedTime;

		var burningFlames = GetComponentsInChildren<BurningFlame>();
		// Counted before the fires start. With no child flames the count is already zero, so
		// rewards are given after the first frame.
		firesBurning = burningFlames.Length;

		foreach(var flame in burningFlames) {
			flame.StartFire();
			flame.onTakenOut += OnTakenOut;
		}

		while(Time.time - time <= playTime) {
			yield return null;

			// Turns rotationSpeed degrees per second about rotateAxis in the globe's local space.
			globeTransform.rotation *= Quaternion.AngleAxis(Time.deltaTime * rotationSpeed, rotateAxis);

			if(firesBurning <= 0) {
				var playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, false);
				if(rewardDatas != null) {
					foreach(RewardData rewardData in rewardDatas) {
						rewardData.Reward(playerControllers);
					}
				}

				break;
			}
		}

		foreach(var flame in burningFlames) {
			flame.onTakenOut -= OnTakenOut;
			flame.StopFire();
		}

		startMinigameCoroutine = null;

		if(touchButton) {
			touchButton.SetOn(true);
		}
	}

	private void OnTakenOut(BurningFlame flame) {
		--firesBurning;

		if(networkObject != null && networkObject.IsServer()) {
			var players = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, false);

			for(int i=0;i< players.Count;i++) {
				networkObject.SendRPC(RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND, players[i].networkObject.GetOwner());
			}
		}
	}

	private void ClientPlayFireTakenOutSound(HawkNetReader reader, HawkRPCInfo info) {
		FMODUnity.RuntimeManager.PlayOneShot(fireTakenOutSound);
	}

	private void OnDrawGizmosSelected() {
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(transform.position, playerRadius);
	}
}
