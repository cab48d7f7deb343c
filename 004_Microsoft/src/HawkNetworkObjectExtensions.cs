/*
 * Sends one RPC to the owner of each listed controller's network object. When the flag is set,
 * each call gets a fresh argument array with that controller's network id in front, so args (a, b)
 * become (id, a, b).
 */
using System.Collections.Generic;
using HawkNetworking;

public static class HawkNetworkObjectExtensions
{
	public static void SendRPC(this HawkNetworkObject networkObject, byte rpc, List<PlayerController> controllers, bool bPassControllerid = false, params object[] args)
	{
		if (bPassControllerid)
		{
			for (int i = 0; i < controllers.Count; i++)
			{
				object[] rpcArgs = new object[args.Length + 1];
				rpcArgs[0] = controllers[i].networkObject.GetNetworkID();
				args.CopyTo(rpcArgs, 1);
				networkObject.SendRPC(rpc, controllers[i].networkObject.GetOwner(), rpcArgs);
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
