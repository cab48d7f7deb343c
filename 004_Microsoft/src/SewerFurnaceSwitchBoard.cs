/*
 * Checks the furnace puzzle's switch code and shows its progress. Key objects dropped into a
 * trigger are consumed and shown in their left or right slot on every peer, and the furnace calls
 * TurnSwitchBoardLightOn when its coal is full. Pressing the touch button makes the server compare
 * each switch setting with code. A mismatch broadcasts the wrong sound; a match locks every
 * switch, turns the button off and starts the furnace, which then unfreezes the valve. The
 * electrics sound instance is created once and released on destroy.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class SewerFurnaceSwitchBoard : HawkNetworkBehaviour
{
	[SerializeField] private byte[] code;
	[SerializeField] private SewerFurnaceSwitch[] switches;

	[SerializeField] private TouchButtonSet touchButton;

	[SerializeField] private Renderer switchBoardLightRenderer;
	[SerializeField] private Material switchBoardLightOnMaterial;

	[SerializeField] private GameObject[] turnOnWhenLightGoesOn;

	[SerializeField] private SewerFurnace sewerFurnace;
	[SerializeField] private ColliderTriggerEvent keyTrigger;

	[SerializeField] private GameObject leftKeyGameObject;
	[SerializeField] private GameObject rightKeyGameObject;

	[SerializeField] private AssetReference leftKeyPrefab;
	[SerializeField] private AssetReference rightKeyPrefab;

	[SerializeField, FMODUnity.EventRef] private string wrongSound = "event:/Objects/Sewer/Objects_Sewer_MountainTap_Furnace_IncorrectSwitches";
	[SerializeField, FMODUnity.EventRef] private string placedKeyOneshot;
	[SerializeField, FMODUnity.EventRef] private string electricsOnSound;
	[SerializeField] private SoundRoomData soundRoom;
	[SerializeField] private Transform eletricsSoundTransform;
	/// <summary>
	/// Created by TurnSwitchBoardLightOn and stopped and released in OnDestroy; its validity marks
	/// whether it has already been created.
	/// </summary>
	private FMOD.Studio.EventInstance eletricsInstance;
	
	private byte RPC_CLIENT_LEFT_KEY_PLACED;
	private byte RPC_CLIENT_RIGHT_KEY_PLACED;
	private byte RPC_CLIENT_WRONG;
	
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_LEFT_KEY_PLACED = networkObject.RegisterRPC(ClientLeftKeyPlaced, RPCValidateMask.Server);
		RPC_CLIENT_RIGHT_KEY_PLACED = networkObject.RegisterRPC(ClientRightKeyPlaced, RPCValidateMask.Server);
		RPC_CLIENT_WRONG = networkObject.RegisterRPC(ClientWrong, RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		
		// Key slots start empty; their active state is what marks a key as placed.
		leftKeyGameObject.SetActive(false);
		rightKeyGameObject.SetActive(false);

		touchButton.onButtonPressed.AddListener(OnButtonPressed);
		keyTrigger.onTriggerEnter.AddListener(OnKeyEnterTrigger);
	}

	private void OnKeyEnterTrigger(ColliderTriggerEvent arg0, Collider collider)
	{
		var keyObject = collider.GetComponentInParent<HawkNetworkBehaviour>();
		if (keyObject)
		{
			// Left is tested first; a key whose slot is already filled falls through to the
			// right-slot test and, failing it, is left in the world.
			if (!leftKeyGameObject.activeInHierarchy && leftKeyPrefab.AssetGUID == keyObject.GetAssetIdRaw())
			{
				networkObject.SendRPC(RPC_CLIENT_LEFT_KEY_PLACED, RPCRecievers.All);
				VanishComponent.VanishAndDestroy(keyObject.gameObject);
			}
			else if (!rightKeyGameObject.activeInHierarchy && rightKeyPrefab.AssetGUID == keyObject.GetAssetIdRaw())
			{
				networkObject.SendRPC(RPC_CLIENT_RIGHT_KEY_PLACED, RPCRecievers.All);
				VanishComponent.VanishAndDestroy(keyObject.gameObject);
			}
		}
	}

	public void TurnSwitchBoardLightOn()
	{
		if (switchBoardLightRenderer)
		{
			var sharedMaterials = switchBoardLightRenderer.sharedMaterials;
			// Replaces only material slot 1, and only when the renderer has at least two slots.
			if (sharedMaterials.Length > 1)
			{
				sharedMaterials[1] = switchBoardLightOnMaterial;
				switchBoardLightRenderer.sharedMaterials = sharedMaterials;
			}
		}
		
		if(turnOnWhenLightGoesOn != null)
		{
			foreach (var go in turnOnWhenLightGoesOn)
			{
				go.SetActive(true);
			}
		}
		
		// The furnace calls this on each coal update once full, so the validity check keeps a
		// single electrics instance.
		if(!eletricsInstance.isValid() && !string.IsNullOrEmpty(electricsOnSound) && eletricsSoundTransform)
		{
			eletricsInstance = WobblySoundRoomManager.CreateInstance(soundRoom, electricsOnSound, 1f);
			eletricsInstance.set3DAttributes(eletricsSoundTransform.position.To3DAttributes());
			eletricsInstance.start();
		}
	}

	private void OnButtonPressed()
	{
		ServerCheckComplete();
	}

	private void ServerCheckComplete()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		// code and switches pair index for index, so their lengths must match or the check stops
		// with an error.
		if (code.Length != switches.Length)
		{
			Debug.LogError("The code doesn't match the number of switches");
			return;
		}
		
		// Example: code {2, 0, 3} with switches at 2, 0, 1 fails at index 2 and plays the wrong
		// sound; the first mismatch ends the check.
		for (int i = 0; i < switches.Length; i++)
		{
			if (code[i] != switches[i].GetCurrentSetting())
			{
				networkObject.SendRPC(RPC_CLIENT_WRONG, RPCRecievers.All);
				return;
			}
		}

		// A match locks every switch so its setting can no longer change.
		for (int i = 0; i < switches.Length; i++)
		{
			switches[i].ServerSetSwitchActive(false);
		}
		
		touchButton.SetOn(false, true, true);
		
		if(sewerFurnace)
			sewerFurnace.ServerTurnOnFurance();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if(eletricsInstance.isValid())
		{
			eletricsInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, eletricsInstance);
		}
	}

	private void ClientWrong(HawkNetReader reader, HawkRPCInfo info)
	{
		if(!string.IsNullOrEmpty(wrongSound))
			WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
	}
	
	private void ClientRightKeyPlaced(HawkNetReader reader, HawkRPCInfo info)
	{
		if(rightKeyGameObject)
		{
			rightKeyGameObject.SetActive(true);
			if (!string.IsNullOrEmpty(placedKeyOneshot))
				WobblySoundRoomManager.PlayOneShot(soundRoom, placedKeyOneshot, rightKeyGameObject.transform.position);
		}
	}
	
	private void ClientLeftKeyPlaced(HawkNetReader reader, HawkRPCInfo info)
	{
		if(leftKeyGameObject)
		{
			leftKeyGameObject.SetActive(true);
			if (!string.IsNullOrEmpty(placedKeyOneshot))
				WobblySoundRoomManager.PlayOneShot(soundRoom, placedKeyOneshot, leftKeyGameObject.transform.position);
		}
	}
}
