/*
 * Docks a portable hose in a filler and refuels it, with the server making every decision and
 * clients only playing sound and effects. A hose entering the trigger is locked in place. The
 * touch button lights up if the hose is not full, and pressing it runs a server coroutine that
 * waits on the hose's own refuel coroutine. The first grab on the docked hose unlocks it and stops
 * any refuel in progress. Fueling state reaches clients through a buffered RPC, which is cleared
 * when fueling stops.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class PortableHosePipeFiller : HawkNetworkBehaviour
{
	[SerializeField]
	private float timeItTakesForFullRefuel = 2f;
	[SerializeField]
	private ColliderTriggerEvent colliderTrigger;
	[SerializeField]
	private Transform pipeLockTransform;
	[SerializeField]
	private TouchButtonSet touchButton;
	[SerializeField]
	[EventRef]
	private string dockedOneshot = "event:/Objects/Objects_PortableHose_Refill_Dock";
	[SerializeField]
	private BaseParticle[] fillingFXs;

	private PortableHosePipe hosePipe;
	private FixedJoint hosePipeLockJoint;

	private PortableHosePipe previousHose;
	/// <summary>
	/// Holds the Time.time of the last unhook, not an elapsed duration; it is used with
	/// previousHose to stop the same hose re-docking straight away.
	/// </summary>
	private float timeSinceUnhooked;

	/// <summary>
	/// serverRefuelCoroutine runs on this component; pipeRefuelCoroutine runs on the hose, so it
	/// must be stopped through hosePipe.StopCoroutine.
	/// </summary>
	private Coroutine serverRefuelCoroutine;
	private Coroutine pipeRefuelCoroutine;

	private byte RPC_CLIENT_SET_FUELING;
	private byte RPC_CLIENT_ON_DOCKED;

	protected override void Awake()
	{
		base.Awake();
		touchButton.SetOn(bOn: false);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_FUELING = networkObject.RegisterRPC(ClientSetFueling, RPCValidateMask.Server);
		RPC_CLIENT_ON_DOCKED = networkObject.RegisterRPC(ClientOnDocked, RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
		touchButton.onButtonPressed.AddListener(OnButtonPressed);
		touchButton.SetOn(bOn: false);
	}

	/// <summary>
	/// Fires on every peer, but ServerLockHose does nothing off the server. Example: a hose
	/// unhooked at 10.0 that re-enters at 10.6 is ignored (0.6 &lt; 1); at 11.2 it docks again.
	/// </summary>
	private void OnColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
	{
		if (hosePipe)
		{
			return;
		}
		PortableHosePipe portableHosePipe = collider.GetComponentInParent<PortableHosePipe>();
		if (portableHosePipe)
		{
			if (!portableHosePipe.IsAllowedToGoInFiller())
			{
				return;
			}
			if (portableHosePipe == previousHose && Time.time - timeSinceUnhooked < 1f)
			{
				return;
			}
			ServerLockHose(portableHosePipe);
		}
	}

	/// <summary>
	/// Snaps the hose to the lock point and makes it non-interactable before adding the FixedJoint.
	/// Grabs are forced off, so the hose is not left in a player's hand.
	/// </summary>
	private void ServerLockHose(PortableHosePipe hosePipe)
	{
		if (hosePipe && networkObject != null && networkObject.IsServer())
		{
			this.hosePipe = hosePipe;
			previousHose = hosePipe;
			hosePipe.transform.SetPositionAndRotation(pipeLockTransform.position, pipeLockTransform.rotation);
			hosePipe.ServerSetDeployed(b: false);
			hosePipe.ServerSetInteractable(b: false);
			hosePipe.ServerStopDeploymentProcess();
			networkObject.SendRPC(RPC_CLIENT_ON_DOCKED, RPCRecievers.All);
			DynamicObject dynamicObject = hosePipe.GetComponent<DynamicObject>();
			if (dynamicObject)
			{
				dynamicObject.ForceUngrabAll();
			}
			// The first-grab handler is what later releases the hose; it unsubscribes itself in
			// OnFirstGrabHose.
			GrabStat orAddComponent = hosePipe.gameObject.GetOrAddComponent<GrabStat>();
			if (orAddComponent)
			{
				orAddComponent.onFirstGrab += OnFirstGrabHose;
			}
			hosePipeLockJoint = hosePipe.gameObject.AddComponent<FixedJoint>();
			if (!hosePipe.IsFullyFueled())
			{
				// A hose that is already full never lights the button, so no refuel can be started
				// for it.
				touchButton.SetOn(bOn: true, bPlaySounds: true, bSyncNetwork: true);
			}
		}
	}

	/// <summary>
	/// Clears hosePipe last, because ServerStopRefuel still needs it to stop the coroutine running
	/// on the hose.
	/// </summary>
	private void ServerUnlockHose(PortableHosePipe hosePipe)
	{
		if (hosePipe)
		{
			timeSinceUnhooked = Time.time;
			hosePipe.ServerSetInteractable(b: true);
			if (hosePipeLockJoint)
			{
				Object.Destroy(hosePipeLockJoint);
			}
			touchButton.SetOn(bOn: false, bPlaySounds: true, bSyncNetwork: true);
			ServerStopRefuel();
			this.hosePipe = null;
		}
	}

	/// <summary>
	/// Unlocks even when hosePipe is already null; ServerUnlockHose ignores a null hose.
	/// </summary>
	private void OnFirstGrabHose(PlayerCharacter arg1, RagdollHandJoint handJoint)
	{
		if (hosePipe)
		{
			GrabStat orAddComponent = hosePipe.gameObject.GetOrAddComponent<GrabStat>();
			if (orAddComponent)
			{
				orAddComponent.onFirstGrab -= OnFirstGrabHose;
			}
		}
		ServerUnlockHose(hosePipe);
	}

	/// <summary>
	/// Any earlier server coroutine is stopped first, so two refuels never run at once on the same
	/// filler.
	/// </summary>
	private void ServerStartRefuel()
	{
		if (networkObject != null && networkObject.IsServer() && hosePipe)
		{
			if (serverRefuelCoroutine != null)
			{
				StopCoroutine(serverRefuelCoroutine);
			}
			// Sent buffered, so peers that join mid-refuel still start the filling effects.
			networkObject.SendRPC(RPC_CLIENT_SET_FUELING, true, RPCRecievers.AllBuffered, true);
			serverRefuelCoroutine = StartCoroutine(ServerSimulateRefuel());
		}
	}

	/// <summary>
	/// Clears the buffered "true" before sending "false" unbuffered, so late joiners see no stale
	/// fueling state.
	/// </summary>
	private void ServerStopRefuel()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			if (serverRefuelCoroutine != null)
			{
				StopCoroutine(serverRefuelCoroutine);
			}
			if (pipeRefuelCoroutine != null && hosePipe)
			{
				hosePipe.StopCoroutine(pipeRefuelCoroutine);
			}
			networkObject.ClearBuffered(RPC_CLIENT_SET_FUELING);
			networkObject.SendRPC(RPC_CLIENT_SET_FUELING, RPCRecievers.All, false);
			pipeRefuelCoroutine = null;
		}
	}

	private void StartRefuel_Internal()
	{
		if (fillingFXs != null)
		{
			for (int i = 0; i < fillingFXs.Length; i++)
			{
				fillingFXs[i].Play();
			}
		}
	}

	private void StopRefuel_Internal()
	{
		if (fillingFXs != null)
		{
			for (int i = 0; i < fillingFXs.Length; i++)
			{
				fillingFXs[i].Stop();
			}
		}
	}

	private void OnButtonPressed()
	{
		ServerStartRefuel();
	}

	/// <summary>
	/// Turns the button off at once, waits until the hose's refuel coroutine finishes, then stops
	/// fueling for everyone. If the hose returns no coroutine, it stops straight away.
	/// </summary>
	private System.Collections.IEnumerator ServerSimulateRefuel()
	{
		touchButton.SetOn(bOn: false, bPlaySounds: true, bSyncNetwork: true);
		if (hosePipe)
		{
			pipeRefuelCoroutine = hosePipe.ServerRefuel(timeItTakesForFullRefuel);
			if (pipeRefuelCoroutine != null)
			{
				yield return pipeRefuelCoroutine;
			}
		}
		ServerStopRefuel();
		serverRefuelCoroutine = null;
	}

	private void ClientOnDocked(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!string.IsNullOrEmpty(dockedOneshot))
		{
			RuntimeManager.PlayOneShot(dockedOneshot, transform.position);
		}
	}

	/// <summary>
	/// The single boolean picks between playing and stopping every filling particle.
	/// </summary>
	private void ClientSetFueling(HawkNetReader reader, HawkRPCInfo info)
	{
		if (reader.ReadBoolean())
		{
			StartRefuel_Internal();
		}
		else
		{
			StopRefuel_Internal();
		}
	}
}
