/*
 * Server-driven parachute launch: on the server a coroutine pushes the body upward for a random 3
 * to 4 seconds, then coasts for 3 to 5 more seconds before opening the chute through the base
 * class. The rocket particles are switched only by an RPC the server sends to all peers, and each
 * peer's copy of the rocket flag is set from that RPC.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

/// <summary>
/// Parachute that goes up first, then goes down
/// </summary>
public class WeatherResearchParachuteShootUp : WeatherResearchParachute
{
	private byte RPC_CLIENT_SET_ROCKET_ON;
	[SerializeField] private float upForce = 10f;
	[SerializeField] private BaseParticle[] rocketInstances;
	/// <summary>
	/// Mirrors the last state received over the RPC; ServerSetRocketOn compares against it to skip
	/// redundant sends.
	/// </summary>
	private bool bRocketOn;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_ROCKET_ON = networkObject.RegisterRPC(ClientSetRocketOn, RPCValidateMask.Owner);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			StartCoroutine(ServerSimulate());
		}
	}

	protected override void SimulatePhysicsOverride(Rigidbody rigidbody, ref Vector3 velocity)
	{
		base.SimulatePhysicsOverride(rigidbody, ref velocity);
	}

	/// <summary>
	/// This is not a fixed time moving thing but it uses force to move to the top and then drop
	/// </summary>
	/// <returns></returns>
	private IEnumerator ServerSimulate()
	{
		ServerSetRocketOn(true);
		float startTime = Time.time;
		WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
		float lerp = 0f;
		// The loop ends once elapsed time passes this, so a value of 3.5 gives about 3.5 s of
		// thrust, checked each physics step.
		float seconds = Random.Range( 3f, 4f );
		while (lerp <= 1f)
		{
			yield return waitForFixedUpdate;

			lerp = (Time.time - startTime) / seconds;

			rigidbody.AddForce(Vector3.up * upForce, ForceMode.Acceleration);
			
			Vector3 velocity = rigidbody.velocity;
			// The lower bound equals the value itself, so only the upper bound acts and upward
			// speed is capped at upForce: with upForce 10, a y of 12 becomes 10 and a y of -3
			// stays -3.
			velocity.y = Mathf.Clamp(velocity.y, velocity.y, upForce );
			rigidbody.velocity = velocity;
		}
		ServerSetRocketOn( false );
		seconds = Random.Range( 3f, 5f );
		yield return new WaitForSeconds( seconds );
		ServerSetChuteOpen(true);
	}

	protected void ServerSetRocketOn(bool bRocketOn)
	{
		//Server only!
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		if ( this.bRocketOn == bRocketOn )
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_ROCKET_ON, true, RPCRecievers.All, bRocketOn);
	}

	private void ClientSetRocketOn(HawkNetReader reader, HawkRPCInfo info)
	{
		bRocketOn = reader.ReadBoolean();
		if ( bRocketOn )
		{
			if ( rocketInstances != null )
			{
				foreach ( BaseParticle particle in rocketInstances )
				{
					particle.Play();
				}
			}
		}
		else
		{
			if (rocketInstances != null)
			{
				foreach (BaseParticle particle in rocketInstances)
				{
					particle.Stop();
				}
			}
		}
	}
}
