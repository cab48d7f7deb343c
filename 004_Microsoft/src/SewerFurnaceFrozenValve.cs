/*
 * Keeps a valve frozen until the server unfreezes it, which happens only once. Every peer then
 * plays the thaw clip, and the interaction object hidden at start is shown only when
 * AnimationEvent_IsUnfrozen is invoked.
 */
using HawkNetworking;
using UnityEngine;

public class SewerFurnaceFrozenValve : HawkNetworkSubBehaviour
{
	[SerializeField] private Animation animation;
	[SerializeField] private GameObject interactGameObject;

	[SerializeField] private AnimationClip animationClip;
	
	private byte RPC_CLIENT_UNFREEZE;
	private bool bFrozen = true;
	
	private void Awake()
	{
		interactGameObject.SetActive(false);
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_UNFREEZE = networkObject.RegisterRPC(ClientUnfreeze, RPCValidateMask.Server);
	}

	/// <summary>
	/// Unity animation events call methods by name, so renaming this detaches any event that
	/// targets it.
	/// </summary>
	private void AnimationEvent_IsUnfrozen()
	{
		if(interactGameObject)
			interactGameObject.SetActive(true);
	}

	public void ServerUnfreeze()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;
		
		if (!bFrozen)
			return;

		bFrozen = false;
		
		networkObject.SendRPC(RPC_CLIENT_UNFREEZE, true, RPCRecievers.All);
	}
	
	private void ClientUnfreeze(HawkNetReader reader, HawkRPCInfo info)
	{
		if(animation && animationClip)
			animation.CrossFade(animationClip.name);
	}
}
