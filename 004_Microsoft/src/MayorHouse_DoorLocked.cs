/*
 * Keeps a door locked until an object of one specific prefab enters a trigger, then unlocks the
 * door for everyone. When a matching object enters, it vanishes and a buffered RPC tells every
 * client to play an effect, hide a marker object, unlock the door and switch off the trigger. At
 * network start the door locks at once if its network object exists. Otherwise it locks one frame
 * after the parent behaviour's networkPost callback.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

public class MayorHouse_DoorLocked : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_UNLOCKED;

	[SerializeField]
	private BaseParticleInstance fxUnlocked;

	[SerializeField]
	private GameObject turnOffOnceUnlocked;

	[SerializeField]
	private AssetReference objectToUnlockPrefab;

	[SerializeField]
	private ColliderTriggerEvent colliderTrigger;

	[SerializeField]
	private Door door;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		// The unlock RPC is accepted only when sent by the server.
		this.RPC_CLIENT_UNLOCKED = networkObject.RegisterRPC(ClientUnlocked, RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
		// The door has no network object yet, so locking waits until its parent behaviour posts.
		if (this.door.networkObject == null)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = this.door.GetComponentInParent<HawkNetworkBehaviour>();
			if (hawkNetworkBehaviour)
			{
				hawkNetworkBehaviour.networkPost.AddCallback(delegate
				{
					StartCoroutine(LockAfterFrame());
				});
			}
		}
		else
		{
			this.door.Lock();
		}
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
		// Matches the entering object's asset GUID against the unlock prefab and ignores inactive
		// objects.
		if (hawkNetworkBehaviour && hawkNetworkBehaviour.gameObject.activeInHierarchy && hawkNetworkBehaviour.GetAssetIdRaw() == this.objectToUnlockPrefab.AssetGUID)
		{
			VanishComponent.VanishAndDestroy(hawkNetworkBehaviour.gameObject);
			// Buffered, so clients that join later also receive the unlocked state.
			this.networkObject.SendRPC(this.RPC_CLIENT_UNLOCKED, bClearBuffered: true, RPCRecievers.AllBuffered);
		}
	}

	private void ClientUnlocked(HawkNetReader reader, HawkRPCInfo info)
	{
		this.fxUnlocked.PopPlayPush();
		if (this.turnOffOnceUnlocked)
		{
			this.turnOffOnceUnlocked.SetActive(false);
		}
		if (this.door)
		{
			this.door.Unlock();
		}
		if (this.colliderTrigger)
		{
			this.colliderTrigger.gameObject.SetActive(false);
		}
	}

	private IEnumerator LockAfterFrame()
	{
		// Waits one frame after the network post before locking.
		yield return null;
		if (this.door)
		{
			this.door.Lock();
		}
	}
}
