/*
 * Holds a diggable treasure location. Each spot registers with TreasureSpotManager, tracks
 * per-player minimap visibility as a bitmask, and creates its minimap icon once the server
 * broadcasts a radius. In a networked session, a dig request goes to the server, which checks that
 * the sender owns the digging player and that the player is within 8.5 units. The server then
 * spawns a TreasureDug prefab facing the player, hands it the rewards, notifies the others and
 * destroys the spot after one second. The fake-initialized path spawns a non-networked copy
 * instead and releases the spot through AddressablesHelper.DestroyRelease.
 */
using System;
using HawkNetworking;
using UnityEngine;

[ExecuteInEditMode]
[ExecuteAlways]
[DisallowMultipleComponent]
public class TreasureSpot : HawkNetworkBehaviour
{
	public Action onDug;

	[SerializeField]
	private Sprite minimapIconSprite;

	[SerializeField]
	private TreasureDug[] treasureDugPrefabs;

	[SerializeField]
	private TreasureDug[] treasureDugPrefabs_Special;

	[SerializeField]
	private TreasureDugReward[] dugRewards;

	private byte RPC_CLIENT_SET_MAP_OFFSET;

	private byte RPC_SERVER_DIG;

	private byte RPC_CLIENT_DUG;

	private Vector2 mapOffset;

	private MinimapIcon minimapIcon;

	private bool bDigged;

	private PlayerVisibility visibility;

	protected override void Awake()
	{
		base.Awake();
		// A random point inside a circle of radius 0.8, later scaled by the treasure radius. For
		// example, (0.5,-0.3) with radius 20 places the icon 10 units along local x and -6 along
		// local z.
		mapOffset = UnityEngine.Random.insideUnitCircle * 0.8f;
	}

	protected override void Start()
	{
		base.Start();
		// Fake-initialized spots register here; networked spots register in NetworkStart.
		if (IsFakeInitalized() && UnitySingleton<TreasureSpotManager>.Instance)
		{
			UnitySingleton<TreasureSpotManager>.GetRawInstance().Assign(this);
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_MAP_OFFSET = networkObject.RegisterRPC(ClientSetMapOffset);
		RPC_SERVER_DIG = networkObject.RegisterRPC(ServerDig);
		RPC_CLIENT_DUG = networkObject.RegisterRPC(ClientDug);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (UnitySingleton<TreasureSpotManager>.Instance)
		{
			UnitySingleton<TreasureSpotManager>.GetRawInstance().Assign(this);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Unregisters only when a manager instance exists.
		if (UnitySingleton<TreasureSpotManager>.InstanceExists)
		{
			UnitySingleton<TreasureSpotManager>.GetRawInstance().Unassign(this);
		}
	}

	public void Show(PlayerController playerController)
	{
		// Show sets the player's bit and Hide clears it. The icon is updated if it exists;
		// otherwise the stored mask is applied when ClientSetMapOffset creates it.
		PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
		visibility |= playerMask;
		if (minimapIcon)
		{
			minimapIcon.SetVisibility(visibility);
		}
	}

	public void Hide(PlayerController playerController)
	{
		PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
		visibility &= ~playerMask;
		if (minimapIcon)
		{
			minimapIcon.SetVisibility(visibility);
		}
	}

	public void ShowAll()
	{
		visibility = PlayerVisibility.All;
		if (minimapIcon)
		{
			minimapIcon.SetVisibility(visibility);
		}
	}

	public void HideAll()
	{
		visibility = PlayerVisibility.None;
		if (minimapIcon)
		{
			minimapIcon.SetVisibility(visibility);
		}
	}

	public void Dig(PlayerController playerController)
	{
		// Networked digs send the player's network ID to the server for validation;
		// fake-initialized digs run locally at once.
		if (!IsFakeInitalized())
		{
			if (networkObject != null)
			{
				networkObject.SendRPC(RPC_SERVER_DIG, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
			}
		}
		else
		{
			Dig_Internal(playerController, bLocal: true);
		}
	}

	public void SetTreasureRadius(float radius)
	{
		if (networkObject != null && networkObject.IsServer())
		{
			// Sent buffered with clearing, so a later call replaces the earlier one and late
			// joiners receive the current radius and offset.
			networkObject.SendRPC(RPC_CLIENT_SET_MAP_OFFSET, bClearBuffered: true, RPCRecievers.AllBuffered, radius, mapOffset);
		}
	}

	private void OnDug()
	{
		bDigged = true;
		onDug?.Invoke();
	}

	private void Dig_Internal(PlayerController playerController, bool bLocal)
	{
		if (!playerController)
		{
			return;
		}
		Transform playerTransform = playerController.GetPlayerTransform();
		// A missing player transform or a distance above 8.5 units cancels the dig.
		if (playerTransform && !(Vector3.Distance(transform.position, playerTransform.position) > 8.5f))
		{
			// The spot is marked dug before the prefab checks, so a spot with no prefab still
			// counts as dug and is skipped by ServerDig and by GetNearestTreasureSpot.
			bDigged = true;
			onDug?.Invoke();
			// The special prefab set is used when any reward is a MuseumArtifact.
			bool bSpecial = IsRewardsAreSpecial();
			TreasureDug[] prefabs = (bSpecial ? treasureDugPrefabs_Special : treasureDugPrefabs);
			if (prefabs == null)
			{
				return;
			}
			TreasureDug treasureDug = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
			if (!treasureDug)
			{
				return;
			}
			// The direction is flattened so the treasure faces the player only horizontally.
			Vector3 direction = playerTransform.position - transform.position;
			direction.y = 0f;
			Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
			if (bLocal)
			{
				HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(treasureDug.gameObject, delegate(HawkNetworkBehaviour x)
				{
					OnTreasureSpawned(x, bLocal: true);
				}, transform.position, rotation);
			}
			else
			{
				NetworkPrefab.SpawnNetworkPrefab(treasureDug.gameObject, delegate(HawkNetworkBehaviour x)
				{
					OnTreasureSpawned(x, bLocal: false);
				}, transform.position, rotation, null, bUseChunkSystem: false, bSendTransform: true, bCheckChunk: false, bMarkAsReplaced: true);
			}
		}
	}

	private void OnTreasureSpawned(HawkNetworkBehaviour x, bool bLocal)
	{
		// The rewards pass through the virtual SetTreasureDugRewards.
		TreasureDug treasureDug = x as TreasureDug;
		if (treasureDug)
		{
			SetTreasureDugRewards(treasureDug, dugRewards);
		}
		// Networked path: the other peers mark the spot dug through RPC_CLIENT_DUG, the spot is
		// destroyed after one second, and the TreasureDug starts itself in NetworkPost. Local
		// path: the treasure is played here and this spot is released.
		if (!bLocal)
		{
			networkObject.SendRPC(RPC_CLIENT_DUG, RPCRecievers.Others);
			networkObject.Destroy(1f);
			return;
		}
		treasureDug.Play(bLocal);
		AddressablesHelper.DestroyRelease(base.gameObject);
	}

	private void ServerDig(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer() || bDigged)
		{
			return;
		}
		// Reads the UInt32 network ID sent by Dig; a client may dig only with the player it owns.
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerController && playerController.networkObject.GetOwner() == info.sender)
		{
			Dig_Internal(playerController, bLocal: false);
		}
	}

	protected virtual void SetTreasureDugRewards(TreasureDug treasureDug, TreasureDugReward[] rewards)
	{
		treasureDug.SetRewards(rewards);
	}

	private void ClientSetMapOffset(HawkNetReader reader, HawkRPCInfo info)
	{
		// The icon is built only once, and a second RPC only logs an error. The read order, radius
		// then offset, matches the argument order in SetTreasureRadius.
		if (!minimapIcon)
		{
			float radius = reader.ReadSingle();
			mapOffset = reader.ReadVector2();
			GameObject gameObject = new GameObject("MinimapIcon");
			gameObject.transform.parent = transform;
			gameObject.transform.localPosition = new Vector3(mapOffset.x, 0f, mapOffset.y) * radius;
			gameObject.transform.localRotation = Quaternion.identity;
			minimapIcon = gameObject.AddComponent<MinimapIcon>();
			minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.Gameplay);
			minimapIcon.SetIconScaleToRadius(radius);
			minimapIcon.SetVisibility(visibility);
			minimapIcon.SetUseCameraRotation(bUseCameraRotation: false);
		}
		else
		{
			Debug.LogError("You've already set the radius");
		}
	}

	private void ClientDug(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already set the flag and raised onDug inside Dig_Internal.
		if (!networkObject.IsServer())
		{
			OnDug();
		}
	}

	/// <summary>
	/// True when any reward's prefab carries a MuseumArtifact; a null array or null prefabs give
	/// false.
	/// </summary>
	private bool IsRewardsAreSpecial()
	{
		if (dugRewards != null)
		{
			for (int i = 0; i < dugRewards.Length; i++)
			{
				if (dugRewards[i].dynamicObjectPrefab && dugRewards[i].dynamicObjectPrefab.gameObject.GetComponent<MuseumArtifact>())
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool HasBeenDug()
	{
		return bDigged;
	}

	public void SetRewards(TreasureDugReward[] dugRewards)
	{
		this.dugRewards = dugRewards;
	}
}
