/*
 * Networked sack that takes in a potion object touching its trigger and gives it back as a new
 * spawn when a player interacts. A trigger contact reads the potion's network asset id, passes it
 * to ServerSetPotion and vanishes the touching object. ServerSetPotion only sends on the server: a
 * buffered full-state RPC, or, when emptying, a cleared buffer plus an unbuffered empty-state RPC.
 * Each peer applies that RPC in ClientSetPotion, which ignores older timesteps, loads the potion
 * prefab through Addressables to read its name, switches the full and empty visuals and plays a
 * sound. Interaction goes from client to server through ServerInteract, which empties and destroys
 * the sack and spawns the stored potion in its place.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;

public class WizardPotionSack : HawkNetworkSubBehaviour
{
	/// <summary>
	/// RPC ids are assigned in RegisterRPCs and are only valid after the network object registers
	/// this behaviour.
	/// </summary>
	private byte RPC_CLIENT_SET_POTION;

	private byte RPC_SERVER_INTERACT;

	[SerializeField]
	private TextMeshPro displayText;

	[SerializeField]
	private GameObject isFullGO;

	[SerializeField]
	private GameObject isEmptyGO;

	[SerializeField]
	private LocalizedString emptyText;

	[SerializeField]
	private ActionInteractBasic interactBasic;

	[SerializeField]
	private ColliderTriggerEvent triggerEvent;

	[SerializeField]
	[EventRef]
	private string sackFullOneshot;

	[SerializeField]
	[EventRef]
	private string sackEmptyOneshot;

	/// <summary>
	/// Set in ClientSetPotion on every peer; ServerInteract reads it to know which prefab to spawn
	/// back.
	/// </summary>
	private System.Guid potionGuid;

	private bool bHasPotion;

	/// <summary>
	/// Highest timestep applied so far; ClientSetPotion drops any message older than this.
	/// </summary>
	private ulong hasPotionTimestep;

	/// <summary>
	/// Only one potion prefab load is held at a time; it is released when replaced, after its name
	/// is read, or in OnDestroy.
	/// </summary>
	private AsyncOperationHandle<GameObject> potionLoadHandle;

	/// <summary>
	/// Holds the Time.time of the last interaction, not an elapsed time; both the trigger and the
	/// interact gate subtract it from Time.time.
	/// </summary>
	private float timeSinceInteract;

	private Vector3 offset;

	private Vector3 center;

	private Vector3 previousExtents;

	private void Awake()
	{
		UpdateTextOffset();
	}

	/// <summary>
	/// Caches the first child renderer's bounds centre in local space and the label's world offset
	/// from it, so Update can keep the label beside the sack as it moves. It also caches the
	/// local-space extents that ClientSetPotion compares against to detect growth.
	/// </summary>
	private void UpdateTextOffset()
	{
		if (displayText)
		{
			Renderer componentInChildren = GetComponentInChildren<Renderer>();
			if (componentInChildren)
			{
				Vector3 center = componentInChildren.bounds.center;
				this.center = transform.InverseTransformPoint(center);
				offset = displayText.transform.position - center;
				previousExtents = componentInChildren.bounds.extents;
				previousExtents = transform.InverseTransformVector(previousExtents);
			}
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_POTION = networkObject.RegisterRPC(ClientSetPotion, RPCValidateMask.Server);
		RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		displayText.text = emptyText.GetLocalizedString();
		interactBasic.onInteract += OnInteract;
		interactBasic.isAllowedToInteract.AddCallback(IsAllowedToInteract);
		triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		// Contacts are ignored while full or within 0.5 s of the last interaction; for example, an
		// interaction at t = 10 drops every contact before t = 10.5.
		if (bHasPotion || !(Time.time - timeSinceInteract >= 0.5f))
		{
			return;
		}
		WizardPotionIdentifier wizardPotionIdentifier = collider.GetComponentInParent<WizardPotionIdentifier>();
		if (wizardPotionIdentifier)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = wizardPotionIdentifier.GetComponent<HawkNetworkBehaviour>();
			// The potion must be active and network-spawned, because its network asset id is what
			// the sack stores.
			if (hawkNetworkBehaviour && hawkNetworkBehaviour.gameObject.activeInHierarchy && hawkNetworkBehaviour.networkObject != null)
			{
				System.Guid assetId = hawkNetworkBehaviour.GetAssetId();
				ServerSetPotion(assetId);
				VanishComponent.VanishAndDestroy(hawkNetworkBehaviour.gameObject);
			}
		}
	}

	private void Update()
	{
		// The centre follows the sack's rotation, but the offset is added in world space, so the
		// label keeps a fixed world-space offset from that centre.
		displayText.transform.position = transform.position + transform.TransformVector(center) + offset;
	}

	private void OnInteract(PlayerController controller)
	{
		timeSinceInteract = Time.time;
		networkObject?.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server);
	}

	private void OnDestroy()
	{
		if (potionLoadHandle.IsValid())
		{
			Addressables.Release(potionLoadHandle);
		}
	}

	/// <summary>
	/// A null guid means empty the sack; any value means fill it with that prefab.
	/// </summary>
	private void ServerSetPotion(System.Guid? potionGuid)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		DynamicObject dynamicObject = GetComponent<DynamicObject>();
		if (dynamicObject)
		{
			// Anyone holding the sack is made to let go before its state changes.
			dynamicObject.ForceUngrabAll();
		}
		if (potionGuid.HasValue)
		{
			// The payload order (timestep, true, guid) matches the reads in ClientSetPotion, and
			// buffering lets peers that join later receive the current potion.
			networkObject.SendRPC(RPC_CLIENT_SET_POTION, true, RPCRecievers.AllBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), true, potionGuid.Value);
			return;
		}
		// Clearing the buffered full-state RPC keeps peers that join later from receiving a potion
		// the sack no longer holds.
		networkObject.ClearBuffered(RPC_CLIENT_SET_POTION);
		networkObject.SendRPC(RPC_CLIENT_SET_POTION, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
	}

	private void ClientSetPotion(HawkNetReader reader, HawkRPCInfo info)
	{
		ulong timestep = reader.ReadUInt64();
		// An equal timestep is still applied; only strictly older messages are dropped.
		if (timestep < hasPotionTimestep)
		{
			return;
		}
		hasPotionTimestep = timestep;
		bHasPotion = reader.ReadBoolean();
		// Any earlier load is released before the handle is overwritten.
		if (potionLoadHandle.IsValid())
		{
			Addressables.Release(potionLoadHandle);
		}
		if (bHasPotion)
		{
			potionGuid = reader.ReadGUID();
			AssetReference networkAssetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(potionGuid);
			potionLoadHandle = Addressables.LoadAssetAsync<GameObject>(networkAssetReference);
			potionLoadHandle.Completed += delegate(AsyncOperationHandle<GameObject> x)
			{
				if (x.Status == AsyncOperationStatus.Succeeded)
				{
					GameObject result = x.Result;
					if (result)
					{
						WizardPotionIdentifier potionIdentifier = result.GetComponent<WizardPotionIdentifier>();
						if (potionIdentifier)
						{
							LocalizedString localizedString = potionIdentifier.GetNameOfPotion();
							if (localizedString != null)
							{
								StartCoroutine(IENameAfterOneFrame());
								IEnumerator IENameAfterOneFrame()
								{
									yield return null;
									if (localizedString != null && !localizedString.IsEmpty)
									{
										displayText.text = localizedString.GetLocalizedString();
									}
								}
							}
						}
					}
					// The handle is released only after a successful load; a failed load stays
					// held until the next set or OnDestroy.
					Addressables.Release(potionLoadHandle);
				}
			};
		}
		else
		{
			displayText.text = emptyText.GetLocalizedString();
		}
		isEmptyGO.SetActive(!bHasPotion);
		isFullGO.SetActive(bHasPotion);
		if (bHasPotion)
		{
			if (!string.IsNullOrEmpty(sackFullOneshot))
			{
				RuntimeManager.PlayOneShotAttached(sackFullOneshot, gameObject);
			}
		}
		else if (!string.IsNullOrEmpty(sackEmptyOneshot))
		{
			RuntimeManager.PlayOneShotAttached(sackEmptyOneshot, gameObject);
		}
		// Only the server straightens and repositions the sack.
		if (!networkObject.IsServer())
		{
			return;
		}
		Vector3 eulerAngles = transform.eulerAngles;
		// Pitch and roll are zeroed and yaw is kept, so the sack stands upright.
		eulerAngles.x = (eulerAngles.z = 0f);
		transform.eulerAngles = eulerAngles;
		Renderer componentInChildren = GetComponentInChildren<Renderer>();
		if (!componentInChildren)
		{
			return;
		}
		Vector3 extents = componentInChildren.bounds.extents;
		extents = transform.InverseTransformVector(extents);
		// Lifts the sack by any growth in local-space half-height; for example, extents.y going
		// from 0.3 to 0.5 raises it by 0.2. Shrinking leaves it where it is.
		float heightGrowth = extents.y - previousExtents.y;
		if (heightGrowth > 0f)
		{
			Vector3 position = transform.position;
			position.y += heightGrowth;
			transform.position = position;
		}
	}

	private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
	{
		// Does nothing when the sack is empty.
		if (bHasPotion)
		{
			timeSinceInteract = Time.time;
			// The empty state is broadcast before the sack is vanished and the potion is respawned
			// at its pose.
			ServerSetPotion(null);
			VanishComponent.VanishAndDestroy(gameObject);
			AssetReference networkAssetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(potionGuid);
			if (networkAssetReference != null)
			{
				NetworkPrefab.SpawnNetworkPrefab(networkAssetReference, null, transform.position, transform.rotation, null, true, true, false, true);
			}
		}
	}

	private bool IsAllowedToInteract(PlayerController controller)
	{
		if (!bHasPotion)
		{
			return false;
		}
		// Interaction needs a full sack and more than 1 s since the last interaction; for example,
		// after interacting at t = 5, the next one is allowed only after t = 6.
		return Time.time - timeSinceInteract > 1f;
	}
}
