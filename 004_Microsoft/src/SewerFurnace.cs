/*
 * Runs the coal-loading stage of the furnace puzzle. Coal objects dropped into a trigger are
 * consumed on the server, the count is replicated, and each peer redraws coal models and indicator
 * lights from it. Filling every coal slot enables the touch button and lights the switchboard. The
 * switchboard later calls ServerTurnOnFurance, which broadcasts the furnace effect and ice melt
 * and unfreezes the valve. coalAdded is written on the server and overwritten on clients by the
 * coal RPC.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class SewerFurnace : HawkNetworkBehaviour
{
	[SerializeField] private AssetReference coalPrefab;
	[SerializeField] private GameObject[] placedCoals;

	[SerializeField] private ColliderTriggerEvent colliderTrigger;

	[SerializeField] private TouchButtonSet touchButton;
	/// <summary>
	/// Serialized so a scene can start partly filled; as a byte it caps the count at 255.
	/// </summary>
	[SerializeField] private byte coalAdded;

	[SerializeField] private SewerFurnaceLight[] lights;

	[SerializeField] private BaseParticle furanceFX;

	[SerializeField] private SewerFurnaceFrozenValve valve;

	[SerializeField] private SewerFurnaceSwitchBoard switchBoard;

	[SerializeField] private SoundRoomData soundRoom;
	[SerializeField] private Transform soundTransform;

	[SerializeField] private SewerIceWaterMelt iceWaterMelt;

	[SerializeField, FMODUnity.EventRef] private string lightOnSound = "event:/Objects/Sewer/Objects_Sewer_MountainTap_Furnace_CoalLight_Beep";
	[SerializeField, FMODUnity.EventRef] private string lightsFullSound = "event:/Objects/Sewer/Objects_Sewer_MountainTap_Furnace_CoalFull_Beep";

	private byte RPC_CLIENT_COAL_UPDATED;
	private byte RPC_CLIENT_TURN_ON_FURNACE;
	/// <summary>
	/// Set in ClientTurnOnFurance; once it is set, ServerTurnOnFurance ignores further calls.
	/// </summary>
	private bool bFuranceOn;
	
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_COAL_UPDATED = networkObject.RegisterRPC(ClientCoalUpdated, RPCValidateMask.Server);
		RPC_CLIENT_TURN_ON_FURNACE = networkObject.RegisterRPC(ClientTurnOnFurance, RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);

		touchButton.SetOn(false, false, false);
		// Applies the serialized count at start so coals and lights match it.
		OnCoalUpdated();
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
	{
		if (coalAdded >= placedCoals.Length)
			return;
		
		var coalObject = collider.GetComponentInParent<HawkNetworkBehaviour>();
		// Only an active object spawned from the coal asset counts; anything else entering the
		// trigger is left alone.
		if (coalObject && coalObject.gameObject.activeInHierarchy && coalObject.gameObject.activeInHierarchy && 
			coalObject.GetAssetIdRaw() == coalPrefab.AssetGUID)
		{
			ServerCoalAdded();
			VanishComponent.VanishAndDestroy(coalObject.gameObject);
		}
	}

	public void ServerTurnOnFurance()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;
		
		if (bFuranceOn)
			return;
		
		networkObject.SendRPC(RPC_CLIENT_TURN_ON_FURNACE, true, RPCRecievers.All);
		
		if(valve)
			valve.ServerUnfreeze();
	}

	private void ServerCoalAdded()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;
		
		if (coalAdded >= placedCoals.Length)
			return;
		
		coalAdded++;
		
		// Others excludes the sender, so the server applies the new count itself on the next line.
		networkObject.SendRPC(RPC_CLIENT_COAL_UPDATED, true, RPCRecievers.Others, coalAdded);
		OnCoalUpdated();

		if (coalAdded >= placedCoals.Length)
			touchButton.SetOn(true, true, true);
	}

	private void OnCoalUpdated()
	{
		// Shows the first min(coalAdded, placedCoals.Length) coals and hides the rest; e.g. 3
		// slots with coalAdded 2 shows slots 0 and 1 and hides slot 2.
		var recalculatedCoalCount = Mathf.Min(coalAdded, placedCoals.Length);
		var bOn = false;
		
		var i = 0;
		for(; i < recalculatedCoalCount; i++)
		{
			// bOn records that a slot became visible on this call, which is what triggers the
			// single-coal beep below.
			if (!placedCoals[i].activeInHierarchy)
				bOn = true;
			
			placedCoals[i].gameObject.SetActive(true);
		}

		for (; i < placedCoals.Length; i++)
		{
			placedCoals[i].gameObject.SetActive(false);
		}
		
		// Lights are clamped separately, so the lights array may be shorter or longer than
		// placedCoals.
		recalculatedCoalCount = Mathf.Min(coalAdded, lights.Length);
		i = 0;
		for(; i < recalculatedCoalCount; i++)
		{
			lights[i].SetOn(true);
		}

		for (; i < lights.Length; i++)
		{
			lights[i].SetOn(false);
		}

		// A full furnace plays the full sound instead of the per-coal beep and lights the
		// switchboard on every peer.
		if (coalAdded >= placedCoals.Length)
		{
			if(switchBoard)
				switchBoard.TurnSwitchBoardLightOn();

			if (!string.IsNullOrEmpty(lightsFullSound) && soundTransform)
				WobblySoundRoomManager.PlayOneShot(soundRoom, lightsFullSound, soundTransform.position);
		}
		else if(bOn)
		{
			if (!string.IsNullOrEmpty(lightOnSound) && soundTransform)
				WobblySoundRoomManager.PlayOneShot(soundRoom, lightOnSound, soundTransform.position);
		}
	}

	private void ClientTurnOnFurance(HawkNetReader reader, HawkRPCInfo info)
	{
		bFuranceOn = true;
		
		if(furanceFX)
			furanceFX.Play();

		if (iceWaterMelt)
			iceWaterMelt.Melt();
	}

	private void ClientCoalUpdated(HawkNetReader reader, HawkRPCInfo info)
	{
		coalAdded = reader.ReadByte();
		OnCoalUpdated();
	}
}
