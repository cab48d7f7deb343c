/*
 * Runs a server-driven metal detector. When something enters its trigger, it randomly shows a good
 * or bad result for two seconds and then returns to normal. The server starts DetectionSystem only
 * when none is running. Each state change goes to all clients, the server included, through
 * ClientSetState, which swaps one material slot, plays the matching sound and toggles the two
 * lights. States are sent unbuffered, so a client that joins later receives only later changes.
 */
using System;
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class MetalDetectorFrame : HawkNetworkBehaviour
{
	/// <summary>
	/// Sent over the network as a byte: Normal = 0, Good = 1, Bad = 2. Sender and receiver both
	/// rely on this order.
	/// </summary>
	private enum MetalDetectorState
	{
		Normal,
		Good,
		Bad
	}

	[SerializeField]
	[EventRef]
	private string goodSound = "event:/Objects/MountainBase/Objects_MountainBase_MetalDetector_Green";

	[SerializeField]
	[EventRef]
	private string badSound = "event:/Objects/MountainBase/Objects_MountainBase_MetalDetector_Red";

	private byte RPC_CLIENT_SET_STATE;

	[SerializeField]
	private MeshRenderer meshRenderer;

	[SerializeField]
	private int materialIndex;

	[SerializeField]
	private Material defaultMaterial;

	[SerializeField]
	private Material goodMaterial;

	[SerializeField]
	private Material badMaterial;

	[SerializeField]
	private GameObject badLightObject;

	[SerializeField]
	private GameObject goodLightObject;

	[SerializeField]
	private ColliderTriggerEvent detectionEvent;

	[SerializeField]
	private SoundRoom soundRoom;

	/// <summary>
	/// One cached wait object is reused by every detection run.
	/// </summary>
	private WaitForSeconds seconds = new WaitForSeconds(2f);

	/// <summary>
	/// Non-null while a detection is running, which stops runs from overlapping.
	/// </summary>
	private Coroutine detectionCoroutine;

	protected override void Start()
	{
		base.Start();
		this.detectionEvent.onTriggerEnter.AddListener(OnDetectionEventEnter);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_SET_STATE = networkObject.RegisterRPC(ClientSetState);
	}

	private void OnDetectionEventEnter(ColliderTriggerEvent arg0, Collider arg1)
	{
		// Only the server starts a detection, and entries during a running one are ignored.
		if (this.detectionCoroutine == null && this.networkObject != null && this.networkObject.IsServer())
		{
			this.detectionCoroutine = this.StartCoroutine(DetectionSystem());
		}
	}

	private IEnumerator DetectionSystem()
	{
		// The integer Range excludes its maximum, so it returns 0 or 1, giving an even chance of
		// Bad or Good.
		if (Convert.ToBoolean(UnityEngine.Random.Range(0, 2)))
		{
			this.networkObject.SendRPC(this.RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Bad);
		}
		else
		{
			this.networkObject.SendRPC(this.RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Good);
		}
		// The result stays on screen for two seconds before the reset to Normal.
		yield return this.seconds;
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Normal);
		// Cleared at the end, so the next trigger entry can start a new run.
		this.detectionCoroutine = null;
	}

	private void ClientSetState(HawkNetReader reader, HawkRPCInfo info)
	{
		// A byte matching no state falls through the switch and changes nothing.
		switch ((MetalDetectorState)reader.ReadByte())
		{
		case MetalDetectorState.Normal:
		{
			// sharedMaterials returns a copy of the array, so the edited array must be assigned
			// back. materialIndex must lie inside the array.
			Material[] sharedMaterials2 = this.meshRenderer.sharedMaterials;
			sharedMaterials2[this.materialIndex] = this.defaultMaterial;
			this.meshRenderer.sharedMaterials = sharedMaterials2;
			if (this.badLightObject)
			{
				this.badLightObject.SetActive(false);
			}
			if (this.goodLightObject)
			{
				this.goodLightObject.SetActive(false);
			}
			break;
		}
		case MetalDetectorState.Bad:
		{
			Material[] sharedMaterials = this.meshRenderer.sharedMaterials;
			sharedMaterials[this.materialIndex] = this.badMaterial;
			this.meshRenderer.sharedMaterials = sharedMaterials;
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.badSound, transform.position);
			if (this.badLightObject)
			{
				this.badLightObject.SetActive(true);
			}
			if (this.goodLightObject)
			{
				this.goodLightObject.SetActive(false);
			}
			break;
		}
		case MetalDetectorState.Good:
		{
			Material[] sharedMaterials3 = this.meshRenderer.sharedMaterials;
			sharedMaterials3[this.materialIndex] = this.goodMaterial;
			this.meshRenderer.sharedMaterials = sharedMaterials3;
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.goodSound, transform.position);
			if (this.badLightObject)
			{
				this.badLightObject.SetActive(false);
			}
			if (this.goodLightObject)
			{
				this.goodLightObject.SetActive(true);
			}
			break;
		}
		}
	}
}
