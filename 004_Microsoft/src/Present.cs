/*
 * A collectible present that tracks per player whether it has been unlocked. On the server, a
 * player's body touching the trigger unlocks it: that player is recorded, the rewards are granted,
 * and the owning client is told. The client then updates its unlocker, spawns a tinted particle
 * and sound, and switches that player's view to the collected material. Clients can also report an
 * unlock or lock they already hold; the server checks that the sender owns the controller and
 * never grants rewards for it. The present registers with PresentManager by GUID and re-registers
 * around GUID changes.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(PlayerVisibilityMaterialRenderer))]
[RequireComponent(typeof(GUIDComponent))]
[ExecuteInEditMode]
[ExecuteAlways]
[DisallowMultipleComponent]
public class Present : HawkNetworkBehaviour, IPresentCount
{
	[SerializeField]
	private RewardData[] rewards;

	/// <summary>
	/// When true, NetworkStart does not assign this present to PresentManager.
	/// </summary>
	[SerializeField]
	private bool bCodeHandledGenerateid;
	[SerializeField]
	[HawkReadOnly]
	private bool bGeneratedid;
	[SerializeField]
	private Material collectedMaterial;
	[SerializeField]
	[EventRef]
	private string presentUnlockSound = "event:/Objects/Objects_PresentCollect";

	[SerializeField]
	private float collectedVisibility = 0.2f;

	[SerializeField]
	private Transform particleTransform;
	[SerializeField]
	private BaseParticle collectionParticlePrefab;
	private GUIDComponent guidComponent;
	private PlayerVisibilityMaterialRenderer playerVisibility;
	private MeshRenderer meshRenderer;
	private MaterialPropertyBlock propertyBlock;
	/// <summary>
	/// Server-side record of players who have unlocked this present; Contains stops rewards being
	/// granted twice.
	/// </summary>
	private List<PlayerController> controllersUnlocked = new List<PlayerController>();

	private byte RPC_CLIENT_PRESENT_UNLOCKED;
	private byte RPC_SERVER_PRESENT_UNLOCKED;
	private byte RPC_SERVER_PRESENT_LOCKED;
	private byte RPC_CLIENT_PRESENT_LOCKED;
	private static readonly int Property_ReplaceColourid = Shader.PropertyToID("_ReplaceColor");

	/// <summary>
	/// Editor Reset puts new presents on the OnlyRagdoll layer.
	/// </summary>
	private void Reset()
	{
		gameObject.layer = LayerMask.NameToLayer("OnlyRagdoll");
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PRESENT_UNLOCKED = networkObject.RegisterRPC(ClientPresentUnlocked, RPCValidateMask.Server);
		RPC_SERVER_PRESENT_UNLOCKED = networkObject.RegisterRPC(ServerPresentUnlocked);
		RPC_CLIENT_PRESENT_LOCKED = networkObject.RegisterRPC(ClientPresentLocked, RPCValidateMask.Server);
		RPC_SERVER_PRESENT_LOCKED = networkObject.RegisterRPC(ServerPresentLocked);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		meshRenderer = GetComponentInChildren<MeshRenderer>();
		guidComponent = GetComponent<GUIDComponent>();
		playerVisibility = GetComponent<PlayerVisibilityMaterialRenderer>();
		guidComponent.onPreGUIDChanged += OnPreGUIDChanged;
		guidComponent.onPostGUIDChanged += OnPostGUIDChanged;

		propertyBlock = new MaterialPropertyBlock();
		RndColour();
		// Assign needs the GUID component, so it runs after the GUID events are hooked up.
		if (!bCodeHandledGenerateid && UnitySingleton<PresentManager>.Instance)
		{
			UnitySingleton<PresentManager>.GetRawInstance().Assign(this);
		}
	}

	/// <summary>
	/// Full saturation and brightness 0.7–1 give a vivid hue; alpha is set to collectedVisibility,
	/// and the particles later force it back to 1.
	/// </summary>
	public void RndColour()
	{
		Color color = UnityEngine.Random.ColorHSV(0f, 1f, 1f, 1f, 0.7f, 1f);
		color.a = collectedVisibility;
		SetColour(color);
	}

	private void SetColour(Color color)
	{
		if (propertyBlock != null)
		{
			propertyBlock.SetColor(Property_ReplaceColourid, color);
			ApplyMaterialProperty();
		}
	}

	private Color GetColor()
	{
		Color result = Color.white;
		if (propertyBlock != null)
		{
			result = propertyBlock.GetColor(Property_ReplaceColourid);
		}
		return result;
	}

	private void ApplyMaterialProperty()
	{
		if (propertyBlock != null && meshRenderer)
		{
			meshRenderer.SetPropertyBlock(propertyBlock);
		}
	}

	/// <summary>
	/// Called by a client to report a present that player already holds; the server path marks it
	/// as already unlocked, so no rewards follow.
	/// </summary>
	public void ClientUnlocked(PlayerController playerController)
	{
		if (playerController != null && networkObject != null)
		{
			networkObject.SendRPC(RPC_SERVER_PRESENT_UNLOCKED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	public void ClientLocked(PlayerController playerController)
	{
		if (playerController != null && networkObject != null)
		{
			networkObject.SendRPC(RPC_SERVER_PRESENT_LOCKED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	public void UnlockPresent(PlayerController playerController)
	{
		UnlockPresent_Internal(playerController);
	}

	/// <summary>
	/// Acts only on the server and only for a controller not yet listed. The client RPC goes only
	/// to the controller's owner, carrying whether this was a fresh unlock.
	/// </summary>
	private void UnlockPresent_Internal(PlayerController playerController, bool bAlreadyUnlocked = false)
	{
		if (playerController != null && networkObject != null && networkObject.IsServer() && !controllersUnlocked.Contains(playerController))
		{
			controllersUnlocked.Add(playerController);
			if (!bAlreadyUnlocked)
			{
				UnlockPresent_Rewards(playerController);
			}
			networkObject.SendRPC(RPC_CLIENT_PRESENT_UNLOCKED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bAlreadyUnlocked);
		}
	}

	public void LockPresent(PlayerController playerController)
	{
		LockPresent_Internal(playerController);
	}

	/// <summary>
	/// Removing a controller that is not in the list is harmless; the owner still receives the lock
	/// RPC.
	/// </summary>
	private void LockPresent_Internal(PlayerController playerController)
	{
		if (playerController != null && networkObject != null && networkObject.IsServer())
		{
			controllersUnlocked.Remove(playerController);
			networkObject.SendRPC(RPC_CLIENT_PRESENT_LOCKED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
		}
	}

	/// <summary>
	/// Each reward gets a one-element array with just the unlocking player.
	/// </summary>
	private void UnlockPresent_Rewards(PlayerController playerController)
	{
		if (rewards == null)
		{
			return;
		}
		PlayerController[] arg = new PlayerController[1] { playerController };
		foreach (RewardData rewardData in rewards)
		{
			if (rewardData != null)
			{
				rewardData.Reward(arg);
			}
		}
	}

	/// <summary>
	/// May run on any peer, but UnlockPresent_Internal does nothing off the server.
	/// </summary>
	private void OnTriggerEnter(Collider other)
	{
		PlayerBody playerBody = other.GetComponent<PlayerBody>();
		if (playerBody)
		{
			PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
			if (playerCharacter)
			{
				PlayerController playerController = playerCharacter.GetPlayerController();
				if (playerController)
				{
					UnlockPresent(playerController);
				}
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (UnitySingleton<PresentManager>.InstanceExists)
		{
			UnitySingleton<PresentManager>.GetRawInstance().Unassign(this);
		}
	}

	/// <summary>
	/// Unassigns while the old GUID is still in place; OnPostGUIDChanged assigns again under the
	/// new one.
	/// </summary>
	private void OnPreGUIDChanged(GUIDComponent guidComponent)
	{
		if (UnitySingleton<PresentManager>.InstanceExists)
		{
			UnitySingleton<PresentManager>.GetRawInstance().Unassign(this);
		}
	}

	private void OnPostGUIDChanged(GUIDComponent guidComponent)
	{
		if (UnitySingleton<PresentManager>.Instance)
		{
			UnitySingleton<PresentManager>.GetRawInstance().Assign(this);
		}
	}

	private void ClientPresentLocked(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkID = reader.ReadUInt32();
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
		if (playerControllerByNetworkID)
		{
			PlayerControllerUnlocker playerControllerUnlocker = playerControllerByNetworkID.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				playerControllerUnlocker.LockPresent(this);
			}
			if (playerVisibility)
			{
				playerVisibility.Show(playerControllerByNetworkID);
			}
		}
	}

	private void ClientPresentUnlocked(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkID = reader.ReadUInt32();
		bool bAlreadyUnlocked = reader.ReadBoolean();
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
		// Applies only on the controller's own machine and only when the host sent it. An
		// already-unlocked report skips the effects and only swaps the material.
		if (playerControllerByNetworkID != null && playerControllerByNetworkID.IsLocal() && info.sender.IsHost)
		{
			if (!bAlreadyUnlocked)
			{
				PlayerControllerUnlocker playerControllerUnlocker = playerControllerByNetworkID.GetPlayerControllerUnlocker();
				if (playerControllerUnlocker)
				{
					playerControllerUnlocker.UnlockPresent(this);
				}
				GameplayCamera gameplayCamera = playerControllerByNetworkID.GetGameplayCamera();
				if (gameplayCamera)
				{
					if (!particleTransform)
					{
						particleTransform = transform;
					}
					if (collectionParticlePrefab)
					{
						// The particle is pushed back to the pool straight after Play, within the
						// same call.
						BaseParticle baseParticle = UnitySingleton<ParticleManager>.Instance.Pop(collectionParticlePrefab, SoundRoom.None);
						ParticleSystem[] particleSystems = baseParticle.GetParticleSystems();
						Color color = GetColor();
						color.a = 1f;
						// Starts at index 1, so the first particle system keeps its own colour
						// while the rest take the present's tint.
						for (int i = 1; i < particleSystems.Length; i++)
						{
							ParticleSystem.MainModule main = particleSystems[i].main;
							main.startColor = color;
						}
						baseParticle.transform.SetPositionAndRotation(particleTransform.position, particleTransform.rotation);
						baseParticle.transform.localScale = particleTransform.lossyScale;
						// Takes the gameplay camera's layer, so the effect renders for that
						// camera.
						baseParticle.gameObject.layer = gameplayCamera.gameObject.layer;
						baseParticle.Play();
						UnitySingleton<ParticleManager>.Instance.Push(collectionParticlePrefab, baseParticle);
					}
				}
				RuntimeManager.PlayOneShot(presentUnlockSound, transform.position);
			}
			if (playerVisibility)
			{
				playerVisibility.Show(collectedMaterial, playerControllerByNetworkID);
			}
		}
	}

	private void ServerPresentUnlocked(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			uint networkID = reader.ReadUInt32();
			PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
			// A report is accepted only when the sender owns the controller it names.
			if (playerControllerByNetworkID != null && playerControllerByNetworkID.networkObject.GetOwner() == info.sender)
			{
				UnlockPresent_Internal(playerControllerByNetworkID, bAlreadyUnlocked: true);
			}
		}
	}

	private void ServerPresentLocked(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			uint networkID = reader.ReadUInt32();
			PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
			if (playerControllerByNetworkID != null && playerControllerByNetworkID.networkObject.GetOwner() == info.sender)
			{
				LockPresent_Internal(playerControllerByNetworkID);
			}
		}
	}

	/// <summary>
	/// Lazily fetches the component, so GUID queries work even before NetworkStart, for example in
	/// the editor.
	/// </summary>
	public GUIDComponent GetGUIDComponent()
	{
		if (!guidComponent)
		{
			guidComponent = GetComponent<GUIDComponent>();
		}
		return guidComponent;
	}

	public Guid GetGUID()
	{
		GUIDComponent gUIDComponent = GetGUIDComponent();
		if (gUIDComponent)
		{
			return gUIDComponent.GetGUID();
		}
		return Guid.Empty;
	}

	public string GetGUIDString()
	{
		GUIDComponent gUIDComponent = GetGUIDComponent();
		if (gUIDComponent)
		{
			return gUIDComponent.GetGUIDString();
		}
		return "";
	}

	public void SetRewards(RewardData[] rewards)
	{
		this.rewards = rewards;
	}

	/// <summary>
	/// A single present always counts as one and adds exactly its own GUID string.
	/// </summary>
	public int GetPresentCount()
	{
		return 1;
	}

	public void GetPresentGUIDs(List<string> guids)
	{
		guids.Add(GetGUIDString());
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}
}
