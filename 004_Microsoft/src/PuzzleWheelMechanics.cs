/*
 * Keeps one networked key in play on the server. The key is spawned at spawnPoint when the network
 * starts, and respawned whenever it touches any triggerEvents collider or its network object is
 * destroyed. bRespawningKey blocks overlapping respawns until the spawn callback has stored the
 * new instance and hooked its destroy callback.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class PuzzleWheelMechanics : HawkNetworkBehaviour
{
	[SerializeField]
	private GameObject keyPrefab;

	[SerializeField]
	private ColliderTriggerEvent[] triggerEvents;

	[SerializeField]
	private Transform spawnPoint;

	private HawkNetworkBehaviour keyInstance;

	private bool bRespawningKey;

	protected override void Awake()
	{
		base.Awake();
		if (triggerEvents == null)
		{
			return;
		}
		foreach (ColliderTriggerEvent colliderTriggerEvent in triggerEvents)
		{
			if (colliderTriggerEvent)
			{
				colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (keyInstance)
		{
			keyInstance.networkObject.onDestroy.RemoveCallback(OnKeyInstanceDestroyed);
		}
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			RespawnKey();
		}
	}

	private void RespawnKey()
	{
		if (networkObject != null && networkObject.IsServer() && spawnPoint && !bRespawningKey)
		{
			bRespawningKey = true;
			if (keyInstance && keyInstance.networkObject != null)
			{
				// If the destroy callback fires during this call, bRespawningKey is already set,
				// so the nested RespawnKey returns without spawning.
				keyInstance.networkObject.Destroy();
			}
			NetworkPrefab.SpawnNetworkPrefab(keyPrefab, delegate(HawkNetworkBehaviour x)
			{
				bRespawningKey = false;
				keyInstance = x;
				keyInstance.networkObject.onDestroy.AddCallback(OnKeyInstanceDestroyed);
			}, spawnPoint.position, spawnPoint.rotation, null, true, false, false, true);
		}
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		// Only the current key's own GameObject matches; colliders on its child objects do not.
		if (keyInstance && keyInstance.gameObject == collider.gameObject)
		{
			RespawnKey();
		}
	}

	private void OnKeyInstanceDestroyed(HawkNetworkObject networkObject)
	{
		RespawnKey();
	}
}
