/*
 * On the server, smashing a potion whose asset ID matches one of the configured prefabs sends a
 * trigger to all receivers, which play the spawn clip. Once that animation has finished, the
 * server spawns the artifact prefab at the spawn transform. Smashes that arrive while the clip is
 * playing are ignored.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WizardMagicArtifactSpawner : HawkNetworkBehaviour, IWizardPropSmashableCallback
{
	private byte RPC_CLIENT_TRIGGER;

	[SerializeField]
	private Animation animation;

	[SerializeField]
	private AnimationClip spawnArtifactClip;

	[SerializeField]
	private AssetReference[] potionPrefabsToTrigger;

	[SerializeField]
	private AssetReference artifactPrefab;

	[SerializeField]
	private Transform artifactSpawnTransform;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger, RPCValidateMask.None);
	}

	public void OnSmashedWizardPotion(WizardPropSmashable potion)
	{
		if (networkObject == null || !networkObject.IsServer() || !animation || animation.isPlaying)
		{
			return;
		}
		string assetIdRaw = potion.networkObject.GetNetworkBehaviour().GetAssetIdRaw();
		bool bTriggers = false;
		foreach (AssetReference assetReference in potionPrefabsToTrigger)
		{
			// A potion matches when its raw asset ID equals the addressable GUID of an entry in
			// the list.
			if (assetReference.AssetGUID == assetIdRaw)
			{
				bTriggers = true;
				break;
			}
		}
		if (bTriggers)
		{
			networkObject.SendRPC(RPC_CLIENT_TRIGGER, RPCRecievers.All);
			StartCoroutine(SpawnArtifactAfterAnimation());
		}
	}

	private IEnumerator SpawnArtifactAfterAnimation()
	{
		// Skips one frame before polling isPlaying, which gives the clip started by the trigger
		// RPC a chance to begin; without this the loop could find a stopped animation and spawn at
		// once.
		yield return null;
		while (animation.isPlaying)
		{
			yield return null;
		}
		if (artifactSpawnTransform && artifactPrefab.RuntimeKeyIsValid())
		{
			NetworkPrefab.SpawnNetworkPrefab(artifactPrefab, null, artifactSpawnTransform.position, artifactSpawnTransform.rotation, null, true, true, false, true);
		}
	}

	private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
	{
		if (animation && spawnArtifactClip)
		{
			animation.Play(spawnArtifactClip.name);
		}
	}
}
