/*
 * Simulates a lily pad on the server that sinks while players stand on it and rises once they
 * leave. The first player entering starts one ServerSimulate coroutine, reused until the pad is
 * back at its start height, plus a short bounce coroutine per entry. bounceRef counts running
 * bounces and pauses the sink loop while any is active. Both coroutines move the rigidbody with
 * MovePosition, and sink and rise sounds reach clients through unreliable RPCs.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class SewerLillyPad : HawkNetworkBehaviour, IPlayerCharacterNonKnockout
{
	[SerializeField] private WobblyPlayerCharacterTriggerNonNetworked characterArea;
	[SerializeField] private Rigidbody rigidbody;
	
	[SerializeField] private float furthestYDown = 5f;
	
	[SerializeField] private float speed = 1f;
	[SerializeField] private float visualBounce = 3f;
	
	[SerializeField, FMODUnity.EventRef] private string goingDownOneshot;
	[SerializeField, FMODUnity.EventRef] private string backUpOneshot;
	
	static WaitForFixedUpdate FixedUpdate = new WaitForFixedUpdate();
	
	private Coroutine updateCoroutine = null;
	
	byte RPC_CLIENT_GOINGDOWN;
	byte RPC_CLIENT_BACKUP;

	/// <summary>
	/// Above zero while any ServerJumpSimulate runs; ServerSimulate skips its steps then.
	/// </summary>
	private int bounceRef = 0;
	
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_GOINGDOWN = networkObject.RegisterRPC(ClientGoingDown, RPCValidateMask.Server);
		RPC_CLIENT_BACKUP = networkObject.RegisterRPC(ClientBackup, RPCValidateMask.Server);
	}
	
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		
		characterArea.onServerFirstPlayerEnter += OnServerFirstPlayerEnter;
	}
	
	private void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
	{
		if(updateCoroutine == null)
			updateCoroutine = StartCoroutine(ServerSimulate());
		
		StartCoroutine(ServerJumpSimulate());
	}

	private IEnumerator ServerJumpSimulate()
	{
		var lerp = 0f;
		
		bounceRef++;

		// lerp runs from 0 to just past 1, so the sine goes from about -0.84 to 0.84: the pad dips
		// first, then lifts, with near zero net offset.
		while (lerp <= 1f)
		{
			yield return FixedUpdate;

			lerp += Time.fixedDeltaTime;
			
			var pos = rigidbody.position;
			pos.y += Mathf.Sin((lerp * 2f - 1f)) * Time.fixedDeltaTime * visualBounce;
			rigidbody.MovePosition(pos);
		}
		
		bounceRef--;
	}

	private IEnumerator ServerSimulate()
	{
		var bSimulate = true;
		var currentSpeedScale = 0f;
		
		if (networkObject != null)
		{
			networkObject.SendRPCUnreliable(RPC_CLIENT_GOINGDOWN, RPCRecievers.All);
		}

		var startPosY = rigidbody.position.y;
		var endPosY = startPosY - furthestYDown;
		var bIsUpPlayed = false;
		while (bSimulate)
		{
			yield return FixedUpdate;

			if (bounceRef > 0) 
				continue;

			var pos = rigidbody.position;
			var targetGoTo = 0f;
			var speedMultiplier = 1f;

			// Ramps from 0 to 1 over two seconds of unpaused steps and is not reset within a run,
			// so later sinks in the same run go at full speed.
			currentSpeedScale += Time.fixedDeltaTime * 0.5f;
			currentSpeedScale = Mathf.Clamp01(currentSpeedScale);

			// Each player beyond the first adds 20%: three players give 1 + 2 × 0.2 = 1.4.
			if (characterArea.ContainsPlayers())
			{
				targetGoTo = endPosY;
				// make sinking faster with more players on it
				speedMultiplier = 1 + (characterArea.GetOverlappingPlayers().Count - 1) * 0.2f; // Adjust 0.2f to control the speed increase per player
			}
			else
			{
				targetGoTo = startPosY;
				var yDelta = Mathf.Abs(pos.y - startPosY);

				if (yDelta <= 0.01f)
				{
					pos.y = startPosY;
					bSimulate = false;
				}

				// The rise sound is sent once, when the pad comes within 1 unit of the start; the
				// send after the loop covers a run that ends without it.
				if (yDelta <= 1f && !bIsUpPlayed)
				{
					bIsUpPlayed = true;
					if (networkObject != null)
					{
						networkObject.SendRPCUnreliable(RPC_CLIENT_BACKUP, RPCRecievers.All);
					}
				}
			}

			pos.y = Mathf.MoveTowards(pos.y, targetGoTo, Time.fixedDeltaTime * speed * speedMultiplier * currentSpeedScale);
			rigidbody.MovePosition(pos);
		}

		if (networkObject != null && bIsUpPlayed == false)
		{
			networkObject.SendRPCUnreliable(RPC_CLIENT_BACKUP, RPCRecievers.All);
		}

		updateCoroutine = null;
	}
	
	private void ClientBackup(HawkNetReader reader, HawkRPCInfo info)
	{
		if(!string.IsNullOrEmpty(backUpOneshot))
			RuntimeManager.PlayOneShot(backUpOneshot, transform.position);
	}
	
	private void ClientGoingDown(HawkNetReader reader, HawkRPCInfo info)
	{
		if(!string.IsNullOrEmpty(goingDownOneshot))
			RuntimeManager.PlayOneShot(goingDownOneshot, transform.position);
	}
}
