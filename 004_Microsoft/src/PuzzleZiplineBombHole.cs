/*
 * Turns a bomb dropped into the trigger into a cave-shaking sequence. On the server, a bomb
 * entering bombTriggerEvent is network-destroyed and hidden. If no sequence is running and
 * caveWall can advance, a coroutine broadcasts the hit sound, waits caveShakeParticleDelay,
 * broadcasts the cave particles and advances the wall. It then waits for the longest particle
 * duration before allowing another run. Receivers play the particles and shake sound and shake the
 * camera of players near playerCameraShakeTransform.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PuzzleZiplineBombHole : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND;

	private byte RPC_CLIENT_PLAY_CAVE_PARTICLES;

	[SerializeField]
	private float playerCameraShakeRadius = 10f;

	[SerializeField]
	private ColliderTriggerEvent bombTriggerEvent;

	[SerializeField]
	[EventRef]
	private string bombHitsTargetSound = "event:/Objects/Caves/Objects_Cave_ZiplineCave_BombHitsTarget";

	[SerializeField]
	private BaseParticle[] caveParticles;

	[SerializeField]
	private CameraShakeSettings shakeSettings;

	[SerializeField]
	private Transform playerCameraShakeTransform;

	[SerializeField]
	private SoundRoomData soundRoomData;

	[SerializeField]
	private Transform caveShakeSoundTransform;

	[SerializeField]
	[EventRef]
	private string caveShakeSound = "event:/Objects/Caves/Objects_Cave_ZiplineCave_CaveShaking";

	[SerializeField]
	private float caveShakeParticleDelay = 2.4f;

	[SerializeField]
	private PuzzleZiplineCaveWall caveWall;

	private Coroutine shakeCoroutine;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAY_CAVE_PARTICLES = networkObject.RegisterRPC(ClientPlayCaveParticles);
		RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND = networkObject.RegisterRPC(ClientPlayBombTriggerSound);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer() && bombTriggerEvent)
		{
			// The listener is added only on the server, so clients never react to the trigger
			// themselves.
			bombTriggerEvent.onTriggerEnter.AddListener(OnBombTriggerEnter);
		}
	}

	private void OnBombTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		Bomb bomb = collider.GetComponentElseParent<Bomb>();
		// Ignores colliders with no Bomb on them or a parent, and bombs already deactivated.
		if (!bomb || !bomb.gameObject.activeInHierarchy)
		{
			return;
		}
		HawkNetworkBehaviour bombBehaviour = bomb.GetComponent<HawkNetworkBehaviour>();
		if (bombBehaviour && bombBehaviour.networkObject != null)
		{
			bombBehaviour.networkObject.Destroy();
			// Hiding it at once makes later trigger hits from the same bomb fail the
			// activeInHierarchy check above.
			bombBehaviour.gameObject.SetActive(false);
			OnBombEntered();
		}
	}

	private void OnBombEntered()
	{
		// A non-null shakeCoroutine means a sequence is running; bombs arriving then are still
		// destroyed but start nothing.
		if (networkObject != null && networkObject.IsServer() && shakeCoroutine == null && caveWall && caveWall.IsNextWallAvaliable())
		{
			shakeCoroutine = StartCoroutine(ShakingCoroutine());
		}
	}

	private IEnumerator ShakingCoroutine()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND, RPCRecievers.All);
			yield return new WaitForSeconds(caveShakeParticleDelay);
			networkObject.SendRPC(RPC_CLIENT_PLAY_CAVE_PARTICLES, RPCRecievers.All);
			if (caveWall)
			{
				caveWall.ServerNextWall();
			}
			// Waits for the longest particle duration, e.g. durations of 1.5 and 3 seconds give 3,
			// before clearing shakeCoroutine.
			float maxTime = 0f;
			for (int j = 0; j < caveParticles.Length; j++)
			{
				float longestDuration = caveParticles[j].GetLongestDuration();
				if (longestDuration > maxTime)
				{
					maxTime = longestDuration;
				}
			}
			yield return new WaitForSeconds(maxTime);
			shakeCoroutine = null;
		}
	}

	private void ClientPlayCaveParticles(HawkNetReader reader, HawkRPCInfo info)
	{
		if (caveParticles != null)
		{
			for (int i = 0; i < caveParticles.Length; i++)
			{
				if (caveParticles[i])
				{
					caveParticles[i].Play();
				}
			}
		}
		if (!string.IsNullOrEmpty(caveShakeSound) && caveShakeSoundTransform)
		{
			WobblySoundRoomManager.PlayOneShot(soundRoomData, caveShakeSound, caveShakeSoundTransform.position);
		}
		// Without a shake centre no camera shake happens, though the particles and sound still
		// play.
		if (!playerCameraShakeTransform)
		{
			return;
		}
		System.Collections.Generic.List<PlayerController> playerControllersWithinRadius = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(playerCameraShakeTransform.position, playerCameraShakeRadius, true);
		for (int j = 0; j < playerControllersWithinRadius.Count; j++)
		{
			if (playerControllersWithinRadius[j])
			{
				playerControllersWithinRadius[j].ShakeCamera(shakeSettings);
			}
		}
	}

	private void ClientPlayBombTriggerSound(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!string.IsNullOrEmpty(bombHitsTargetSound) && bombTriggerEvent)
		{
			WobblySoundRoomManager.PlayOneShot(soundRoomData, bombHitsTargetSound, bombTriggerEvent.transform.position);
		}
	}

	/// <summary>
	/// Draws the shake radius in the editor while the object is selected.
	/// </summary>
	private void OnDrawGizmosSelected()
	{
		if (playerCameraShakeTransform)
		{
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(playerCameraShakeTransform.position, playerCameraShakeRadius);
		}
	}
}
