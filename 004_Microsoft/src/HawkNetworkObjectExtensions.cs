using System.Collections.Generic;
using HawkNetworking;

public static class HawkNetworkObjectExtensions
{
	/// <summary>
	/// Sends one RPC to the owner of each controller; with bPassControllerid the controller's
	/// network id goes before the other arguments.
	/// </summary>
	public static void SendRPC(this HawkNetworkObject networkObject, byte rpc, List<PlayerController> controllers, bool bPassControllerid = false, params object[] args)
	{
		if (bPassControllerid)
		{
			for (int i = 0; i < controllers.Count; i++)
			{
				networkObject.SendRPC(rpc, controllers[i].networkObject.GetOwner(), controllers[i].networkObject.GetNetworkID(), args);
			}
		}
		else
		{
			for (int i = 0; i < controllers.Count; i++)
			{
				networkObject.SendRPC(rpc, controllers[i].networkObject.GetOwner(), args);
			}
		}
	}
}
