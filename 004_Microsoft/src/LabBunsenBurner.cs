/*
 * Cycles a burner on and off from the server. After delay seconds the flame turns on for interval
 * seconds, killing every living player in the death zone each frame, then it turns off for
 * interval seconds and the cycle repeats. Clients only play or stop the particle and play the
 * death sound at the position the server sends.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using HawkNetworking;

using FMODUnity;

public class LabBunsenBurner : HawkNetworkBehaviour {
	private byte RPC_CLIENT_SET_ON;
	private byte RPC_CLIENT_PLAYER_DEATH_SOUND;

	[SerializeField]
	private BaseParticle particle;
	[SerializeField]
	private WobblyPlayerCharacterTrigger deathZoneTrigger;

	[SerializeField]
	private float delay;
	[SerializeField]
	private float interval = 5f;

	[SerializeField]
	[EventRef]
	private string playerDeathSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_BunsenBurner_Death";

	protected override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);

		if(networkObject.IsServer()) {
			StartCoroutine(System());
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
		RPC_CLIENT_PLAYER_DEATH_SOUND = networkObject.RegisterRPC(ClientPlayerDeathSound);
	}

	private IEnumerator System() {
		// Built once, so the off phase keeps the interval read at start, while the on phase reads
		// interval on every frame.
		WaitForSeconds seconds = new WaitForSeconds(interval);

		yield return new WaitForSeconds(delay);

		// Example: with delay 2 and interval 5, the flame is on from 2 to 7 s, off from 7 to 12 s,
		// and on again at 12 s.
		while(true) {
			networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, true);

			float time = Time.time;
			while(Time.time - time < interval) {
				yield return null;

				var playerList = deathZoneTrigger.GetOverlappingPlayers();

				for(int i = 0; i < playerList.Count; ++i) {
					PlayerCharacter player = playerList[i];
					// Dead players are skipped, so a player caught in the flame is killed once
					// rather than on every frame.
					if(!player || player.IsDead()) {
						continue;
					}

					if(player.GetPlayerCharacterCustomize()) {
						player.GetPlayerCharacterMovement().AddForceToBody(transform.up * 200f, ForceMode.VelocityChange);
					}

					networkObject.SendRPC(RPC_CLIENT_PLAYER_DEATH_SOUND, RPCRecievers.All, player.GetCenterFeetPosition());
					player.Kill(2f);
				}
			}

			networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, false);

			yield return seconds;
		}
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info) {
		bool bOn = reader.ReadBoolean();

		if(particle) {
			if(bOn) {
				particle.Play();
			}
			else {
				particle.Stop();
			}
		}
	}

	private void ClientPlayerDeathSound(HawkNetReader reader, HawkRPCInfo info) {
		Vector3 position = reader.ReadVector3();

		RuntimeManager.PlayOneShot(playerDeathSound, position);
	}
}
