/*
 * Drives the server side of the lab's large shrink machine: doors, particles, an animator flag, a
 * scaling shrinker object, and the shrinking itself, which is handed to an assigned
 * LabShrinkMachine. Server-only methods send RPCs to all peers, and the matching Client handlers
 * apply the visuals, so the server sees its own effects only through those handlers.
 * SetShrinkerShrink starts a single coroutine that shows the shrinker renderers, scales the
 * shrinker transform and hides the renderers again. HasFinishedShrinking reports when that
 * coroutine has cleared its handle. Query methods give callers the door state and the contents of
 * the machine's triggers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabLargeShrinkMachine : HawkNetworkBehaviour
{
	/// <summary>
	/// Seconds taken by the scaling phase in ShinkMachineShrinker, which follows a fixed 2 second
	/// wait.
	/// </summary>
	private const float ShrinkTime = 3f;
	[SerializeField]
	private Transform shrinkMachineShrinker;
	[SerializeField]
	private GameObject[] shrinkMachineShrinkerRenderers;
	[SerializeField]
	private AutomaticDoubleDoor doors;
	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;
	[SerializeField]
	private BaseParticle sparksParticle;
	[SerializeField]
	private BaseParticle insideParticle;
	[SerializeField]
	private NetworkBehaviourTrigger networkBehaviourTrigger;
	[SerializeField]
	private NetworkBehaviourTrigger vehicleTrigger;

	private LabShrinkMachine shrinkMachine;
	private Coroutine shinkMachineShrinkerCoroutine;
	/// <summary>
	/// The scale the shrinker has in Awake; every run of the shrinker starts from it.
	/// </summary>
	private Vector3 shrinkMachineShrinkerSmall;

	#region RPCs
	private byte RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE;
	private byte RPC_CLIENT_PLAY_SPARKS_PARTICLE;
	private byte RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING;

	private byte RPC_CLIENT_SET_ANIMATION_PLAYING;
	#endregion

	protected override void Awake()
	{
		base.Awake();

		if (shrinkMachineShrinker)
		{
			// Captured before any run, so later runs reset to the authored scale rather than to
			// the grown one.
			shrinkMachineShrinkerSmall = shrinkMachineShrinker.localScale;
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE = networkObject.RegisterRPC(ClientSetShrinkMachineActive);
		RPC_CLIENT_PLAY_SPARKS_PARTICLE = networkObject.RegisterRPC(ClientPlaySparksParticle);
		RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING = networkObject.RegisterRPC(ClientSetInsideParticlePlaying);
		RPC_CLIENT_SET_ANIMATION_PLAYING = networkObject.RegisterRPC(ClientSetAnimationPlaying);
	}

	/// <summary>
	/// Places the player at the shrinker's position plus offsetPosition. Does nothing if there is
	/// no player or no shrinker transform.
	/// </summary>
	public void TeleportPlayerHere(PlayerCharacter playerCharacter, Vector3 offsetPosition)
	{
		if (playerCharacter && shrinkMachineShrinker)
		{
			playerCharacter.SetPlayerPosition(shrinkMachineShrinker.position + offsetPosition);
		}
	}

	/// <summary>
	/// Overload for non-player objects, which are moved by setting their transform position
	/// directly.
	/// </summary>
	public void TeleportPlayerHere(HawkNetworkBehaviour networkBehaviour, Vector3 offsetPosition)
	{
		if (networkBehaviour && shrinkMachineShrinker)
		{
			networkBehaviour.transform.position = shrinkMachineShrinker.position + offsetPosition;
		}
	}

	public void ServerPlaySparksParticle()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		// No local call is made here; the server's own sparks play only through the RPC handler.
		networkObject.SendRPC(RPC_CLIENT_PLAY_SPARKS_PARTICLE, RPCRecievers.All);
	}

	public void ServerSetInsideParticlePlaying(bool bPlay)
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		networkObject.SendRPC(RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING, RPCRecievers.All, bPlay);
	}

	/// <summary>
	/// Server-only, and a no-op until Assign has supplied the LabShrinkMachine that does the
	/// shrinking.
	/// </summary>
	public void ShrinkPlayers()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		if (shrinkMachine)
		{
			shrinkMachine.ShrinkPlayers();
		}
	}

	public void Assign(LabShrinkMachine shrinkMachine)
	{
		this.shrinkMachine = shrinkMachine;
	}

	/// <summary>
	/// Server-only coroutine with three phases: about 2 seconds at the stored scale, then
	/// ShrinkTime seconds of scaling toward unit scale, then the renderers are hidden.
	/// </summary>
	private IEnumerator ShinkMachineShrinker()
	{
		if (networkObject == null || !networkObject.IsServer())
			yield break;

		if (!shrinkMachineShrinker)
			yield break;

		// Set Active
		networkObject.SendRPC(RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE, true, RPCRecievers.All, true);

		// The scale is reset first so that a repeated run starts from the stored scale again.
		shrinkMachineShrinker.transform.localScale = shrinkMachineShrinkerSmall;
		yield return new WaitForSeconds(2f);

		float t = Time.time;
		float percent = 0f;
		while (percent <= 1f)
		{
			yield return null;

			// Example: 1.5 s into the 3 s phase, percent is 0.5 and the scale is halfway between
			// the stored scale and one. The loop ends once percent passes 1, and Vector3.Lerp
			// clamps its factor, so the last frame sets exactly unit scale.
			percent = (Time.time - t) / ShrinkTime;
			shrinkMachineShrinker.transform.localScale = Vector3.Lerp(shrinkMachineShrinkerSmall, Vector3.one, percent);
		}

		networkObject.SendRPC(RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE, true, RPCRecievers.All, false);

		// Clearing the handle is what lets HasFinishedShrinking return true and lets
		// SetShrinkerShrink start another run.
		shinkMachineShrinkerCoroutine = null;
	}

	private void ClientSetAnimationPlaying(HawkNetReader reader, HawkRPCInfo info)
	{
		// The Animator is fetched on each call; without one, the flag is ignored.
		Animator animator = GetComponent<Animator>();
		if (animator)
		{
			animator.SetBool("bOn", reader.ReadBoolean());
		}
	}
	private void ClientSetShrinkMachineActive(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bActive = reader.ReadBoolean();

		if (shrinkMachineShrinkerRenderers != null)
		{
			for (int i = 0; i < shrinkMachineShrinkerRenderers.Length; i++)
			{
				// Each listed GameObject is shown or hidden to match the received flag.
				shrinkMachineShrinkerRenderers[i].SetActive(bActive);
			}
		}
	}
	private void ClientSetInsideParticlePlaying(HawkNetReader reader, HawkRPCInfo info)
	{
		if (insideParticle)
		{
			bool bActive = reader.ReadBoolean();
			if (bActive)
			{
				insideParticle.Play();
			}
			else
			{
				insideParticle.Stop();
			}
		}
	}
	private void ClientPlaySparksParticle(HawkNetReader reader, HawkRPCInfo info)
	{
		if (sparksParticle)
		{
			sparksParticle.Play();
		}
	}

	public void SetShrinkAnimationPlaying(bool bPlaying)
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		networkObject.SendRPC(RPC_CLIENT_SET_ANIMATION_PLAYING, RPCRecievers.All, bPlaying);
	}

	/// <summary>
	/// Ignored while a run is in progress, so repeated calls start at most one coroutine.
	/// </summary>
	public void SetShrinkerShrink()
	{
		if (shinkMachineShrinkerCoroutine != null)
			return;

		shinkMachineShrinkerCoroutine = StartCoroutine(ShinkMachineShrinker());
	}

	public bool IsDoorsOpen()
	{
		if (!doors)
			return false;

		return doors.IsOpen();
	}

	public void SetDoorsOpen(bool bOpen)
	{
		if (doors)
		{
			if (bOpen)
			{
				doors.OpenDoors();
			}
			else
			{
				doors.CloseDoors();
			}
		}
	}

	public bool HasFinishedShrinking()
	{
		// Also true before the first run, since the handle starts out null.
		return shinkMachineShrinkerCoroutine == null;
	}

	public List<HawkNetworkBehaviour> GetVehicleTriggerBehaviours()
	{
		return vehicleTrigger.GetNetworkBehaviours();
	}

    /// <summary>
    /// Returns null rather than an empty list when no character trigger is set, so callers must
    /// check for null.
    /// </summary>
    public List<PlayerCharacter> GetCharactersInMachine()
    {
		if (characterTrigger)
		{
			return characterTrigger.GetOverlappingPlayers();
        }
		return null;
    }
    public List<HawkNetworkBehaviour> GetNetworkBehavioursInMachine()
    {
        if (networkBehaviourTrigger)
        {
			return networkBehaviourTrigger.GetNetworkBehaviours();
        }
		return null;
    }

    /// <summary>
    /// False when no doors are assigned; IsDoorsOpen behaves the same way.
    /// </summary>
    public bool HasDoorsFinished()
    {
		return doors && doors.HasFinished();
    }
}
