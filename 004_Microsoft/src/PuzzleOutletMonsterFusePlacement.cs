/*
 * Handles one fuse slot. When a networked object with the same asset id as lookingForPrefab enters
 * the trigger, that object is destroyed and the server marks the slot as placed. Placing shows a
 * static copy of the fuse at the slot's origin and plays the placed sound, and IsFusePlaced
 * reports whether that copy exists. The server applies the state itself and sends it to the other
 * machines through a buffered RPC.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PuzzleOutletMonsterFusePlacement : HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_SET_PLACE_FUSE;

	[SerializeField]
	private ColliderTriggerEvent triggerEvent;

	[SerializeField]
	private HawkNetworkBehaviour lookingForPrefab;

	[SerializeField]
	private GameObject lookingForPrefabStatic;

	[SerializeField]
	private BaseParticle wrongParticle;

	[SerializeField]
	[EventRef]
	private string onPlacedSound;

	private bool bHasPlacedFirst;

	private GameObject placedGameObject;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		this.RPC_CLIENT_SET_PLACE_FUSE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetPlaceFuse));
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Unless both a trigger and a prefab to compare against are set, the slot never listens
		// and can never be filled.
		if (this.triggerEvent && this.lookingForPrefab)
		{
			this.triggerEvent.onTriggerEnter.AddListener(this.OnColliderTriggerEnter);
		}
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		// Only the first matching fuse counts, and later ones entering the trigger are left alone.
		if(bHasPlacedFirst == true)
		{
			return;
		}

		HawkNetworkBehaviour _networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
		if (_networkBehaviour && _networkBehaviour.GetAssetId() == this.lookingForPrefab.GetAssetId() && _networkBehaviour.networkObject != null)
		{
			_networkBehaviour.networkObject.Destroy();

			this.ServerSetPlaced(true);

			bHasPlacedFirst = true;
		}
	}

	public void PlayWrongParticle()
    {
		if(this.wrongParticle)
        {
			this.wrongParticle.Play();
        }
    }

	private void ServerSetPlaced(bool bIsPlaced)
	{
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}

		// OthersBuffered also reaches clients that join later, and the server applies the state
		// itself on the next line.
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_PLACE_FUSE, true, RPCRecievers.OthersBuffered, bIsPlaced);

		this.SetPlaced_Internal(bIsPlaced);
	}

	private void SetPlaced_Internal(bool bIsPlaced)
    {
		if (bIsPlaced)
		{
			// An existing static copy is kept, so a repeated true state spawns nothing and plays
			// no sound.
			if (!this.placedGameObject)
			{
				this.placedGameObject = Object.Instantiate(this.lookingForPrefabStatic, this.transform);
				this.placedGameObject.transform.localPosition = Vector3.zero;
				this.placedGameObject.transform.localRotation = Quaternion.identity;

				if(string.IsNullOrEmpty(this.onPlacedSound) == false)
                {
					RuntimeManager.PlayOneShot(this.onPlacedSound, this.transform.position);
                }
			}
		}
		else if (this.placedGameObject)
		{
			Object.Destroy(this.placedGameObject);
			this.placedGameObject = null;
		}
	}

	private void ClientSetPlaceFuse(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this state in ServerSetPlaced.
		if (this.networkObject.IsServer())
		{
			return;
		}

		bool bIsPlaced = reader.ReadBoolean();

		this.SetPlaced_Internal(bIsPlaced);
	}

	public bool IsFusePlaced()
    {
		return this.placedGameObject;
    }
}
