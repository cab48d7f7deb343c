/*
 * Plays a storm animation on every peer: ServerTriggerStorm, called on the server, sends an RPC to
 * all receivers, whose handler fires the animator's tStorm trigger.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Just in case we need extra rain or something
/// </summary>
public class WeatherResearchStormInterpolation : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_CREATE_STORM;
	[SerializeField] private Animator animator;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_CREATE_STORM = networkObject.RegisterRPC(ClientCreateStorm, RPCValidateMask.Owner);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public void ServerTriggerStorm()
	{
		//Server only!
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_CREATE_STORM, true, RPCRecievers.All);
	}

	private void ClientCreateStorm( HawkNetReader reader, HawkRPCInfo info)
	{
		if ( animator )
		{
			// A missing animator is skipped, so the RPC does nothing on objects without one.
			animator.SetTrigger("tStorm");
		}
	}
}
