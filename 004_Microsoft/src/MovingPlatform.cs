/*
 * On the server, moves the platform through its points in an endless loop. Each fixed step uses
 * MovePosition at a constant speed, and the platform pauses at points that have a wait time. The
 * server tells all peers by RPC when movement starts and stops. Each peer then creates and starts,
 * or cues and releases, a sound attached to the platform.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class MovingPlatform : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_STARTSTOP_SOUND;

	[SerializeField] private float speed = 5f;
	[SerializeField] private MovingPlatformPoint[] points;
	[SerializeField] private Transform soundTransform;
	[SerializeField] private SoundRoomData soundRoom;
	[SerializeField,EventRef] private string sound;

	private EventInstance eventInstance;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_STARTSTOP_SOUND = networkObject.RegisterRPC(ClientStartStopSound);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			StartCoroutine(ServerFixedUpdate());
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (eventInstance.isValid())
		{
			eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
		}
	}

	private IEnumerator ServerFixedUpdate()
	{
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		// With fewer than two points there is nowhere to travel, so the coroutine ends and no
		// sound starts.
		if (points.Length > 1)
		{
			int index = 0;
			Rigidbody rigidbody = GetComponent<Rigidbody>();
			networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.All, true);
			while (true)
			{
				MovingPlatformPoint target = points[index];
				Vector3 startPos = rigidbody.position;
				// Duration scales with distance so the speed stays constant: 10 units at speed 5
				// takes 2 seconds.
				float duration = (startPos - target.point.position).magnitude / speed;
				float time = Time.time;
				float t = 0f;
				// t comes from elapsed time and can pass 1 on the last step; Lerp clamps it, so
				// the final MovePosition lands on the target.
				while (t <= 1f)
				{
					yield return fixedUpdate;
					t = (Time.time - time) / duration;
					Vector3 newPosition = Vector3.Lerp(startPos, target.point.position, t);
					rigidbody.MovePosition(newPosition);
				}
				
				if (target.waitForSeconds > 0f)
				{
					networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.All, false);
					time = Time.time;
					while (Time.time - time < target.waitForSeconds)
					{
						yield return null;
					}
					networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.All, true);
				}
				index++;
				if (index >= points.Length)
				{
					index = 0;
				}
			}
		}
	}

	private void ClientStartStopSound(HawkNetReader reader, HawkRPCInfo info)
	{
		if (reader.ReadBoolean())
		{
			// Skips creation when an instance already exists, so repeated start RPCs do not stack
			// sounds.
			if (!string.IsNullOrEmpty(sound) && !eventInstance.isValid())
			{
				eventInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
				if (!soundTransform) soundTransform = transform;
				RuntimeManager.AttachInstanceToGameObject(eventInstance, soundTransform, soundTransform.GetComponent<Rigidbody>());
				eventInstance.start();
			}
		}
		else
		{
			if (eventInstance.isValid())
			{
				// Triggers the event's cue rather than stopping it outright, then releases and
				// clears the handle so the next start creates a fresh instance.
				eventInstance.triggerCue();
				WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
				eventInstance.clearHandle();
			}
		}
	}
}
