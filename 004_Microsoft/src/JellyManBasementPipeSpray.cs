/*
 * A networked on/off switch for a particle spray, controlled through IWobblySetBool. The server
 * broadcasts each state change as a buffered RPC, and each client applies it only when the host
 * sent it.
 */
using HawkNetworking;

public class JellyManBasementPipeSpray : HawkNetworkBehaviour, IWobblySetBool
{
	private byte RPC_CLIENT_SET_IS_ON;

	[UnityEngine.SerializeField]
	private BaseParticle baseParticle;

	private bool bOn;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_IS_ON = networkObject.RegisterRPC(ClientSetIsOn);
	}

	public void Set(bool bValue)
	{
		// The input is inverted: Set(true) turns the spray off and Set(false) turns it on.
		bValue = !bValue;
		if ((object)networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// Skips the RPC when the requested state already matches bOn.
		if (bOn == bValue)
		{
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_SET_IS_ON, bClearBuffered: true, RPCRecievers.AllBuffered, bValue);
	}

	public void Toggle()
	{
		// Because Set inverts its input, passing the current state flips it. For example, if bOn
		// is true, Set(true) requests false.
		Set(bOn);
	}

	private void Set_Internal(bool bOn)
	{
		this.bOn = bOn;
		if (baseParticle)
		{
			if (bOn)
			{
				baseParticle.Play();
			}
			else
			{
				baseParticle.Stop();
			}
		}
	}

	private void ClientSetIsOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (info.sender.IsHost)
		{
			Set_Internal(reader.ReadBoolean());
		}
	}
}
