/*
 * Raises a cave pond platform once, with the server in control. Set or Toggle calls Raise, which
 * on the server fires the animator's tRaise trigger and tells every client to play a cutscene.
 * Only the server runs the animator. Its animation events send the raise-sound RPC and a buffered
 * finished-rising RPC, so clients that join later also learn the platform is up. Each client
 * gathers nearby players and runs Cutscene, which ends once rising has finished or after 10
 * seconds.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PuzzleCavePondPlatform : HawkNetworking.HawkNetworkBehaviour, IWobblySetBool
{
	private byte RPC_CLIENT_PLAY_CUTSCENE;

	private byte RPC_CLIENT_PLAY_RAISE_SOUND;

	private byte RPC_CLIENT_FINISHED_RISING;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[SerializeField]
	private Animator animator;

	[EventRef]
	[SerializeField]
	private string raiseSound = "event:/Objects/Caves/Objects_Cave_HoleInWater_WoodBridge_Move";

	[SerializeField]
	private CameraFocusTransition cameraFocus;

	[SerializeField]
	private SoundRoomData soundRoom;

	[SerializeField]
	private BaseParticleInstance[] raiseParticleInstances;

	private bool bRaise;

	private Coroutine cutsceneCoroutine;

	private bool bFinishedRising;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		this.RPC_CLIENT_PLAY_CUTSCENE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientPlayCutscene));

		this.RPC_CLIENT_PLAY_RAISE_SOUND = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientPlayRaiseSound));

		this.RPC_CLIENT_FINISHED_RISING = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientFinishedRising));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		if(this.animator)
        {
			// Clients keep the animator off, so the raise animation and its events run only on the
			// server.
			this.animator.enabled = networkObject.IsServer();
        }
    }

	private void Raise()
    {
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}

		// After the first raise, later Set or Toggle calls do nothing.
		if(this.bRaise == true)
        {
			return;
        }

		this.bRaise = true;

		if (this.animator)
        {
			this.animator.SetTrigger("tRaise");
        }

		this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_CUTSCENE, RPCRecievers.All);
    }

    public void AnimationEvent_FinishedRising()
    {
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}

		// The buffered send lets clients that join later still set bFinishedRising.
		this.networkObject.SendRPC(this.RPC_CLIENT_FINISHED_RISING, true, RPCRecievers.AllBuffered);
    }

    public void AnimationEvent_PlaySound()
    {
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}

		this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_RAISE_SOUND, RPCRecievers.All);
	}

    /// <summary>
    /// bValue is ignored, so any Set call raises the platform.
    /// </summary>
    public void Set(bool bValue)
    {
		this.Raise();
    }

    public void Toggle()
    {
		this.Raise();
    }

	private IEnumerator Cutscene(List<PlayerController> controllers)
    {
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

		yield return new WaitForSeconds(0.75f);

		if(this.cameraFocus)
        {
			yield return this.cameraFocus.SetToCamera(controllers, true);
        }

		float fCurrentTime = Time.time;

		// Waits for the finished-rising RPC but for no more than 10 seconds from this point, so
		// players are released even if that RPC never comes.
		yield return new WaitUntil(() => 
		{
			return this.bFinishedRising || (Time.time - fCurrentTime) >= 10f;
		});
		
		yield return new WaitForSeconds(1f);

		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

		this.cutsceneCoroutine = null;
	}

	private void ClientPlayCutscene(HawkNetReader reader, HawkRPCInfo info)
    {
		// The coroutine check stops a second cutscene from starting while one runs, and Cutscene
		// clears it when it ends.
		if(this.controllersRadius && this.cutsceneCoroutine == null)
        {
			List<PlayerController> controllers = this.controllersRadius.GetPlayerControllers(true);

			this.cutsceneCoroutine = this.StartCoroutine(this.Cutscene(controllers));
		}
	}

    private void ClientPlayRaiseSound(HawkNetReader reader, HawkRPCInfo info)
    {
		if(string.IsNullOrEmpty(this.raiseSound) == false)
        {
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.raiseSound, this.transform.position);
        }

		if(this.raiseParticleInstances != null)
        {
			for(int i = 0; i < this.raiseParticleInstances.Length; i++)
            {
				// soundRoom is dereferenced here, so it must be assigned whenever particle
				// instances are set.
				this.raiseParticleInstances[i].PopPlayPush(this.soundRoom.soundRoom);

			}
        }
    }

    private void ClientFinishedRising(HawkNetReader reader, HawkRPCInfo info)
    {
		this.bFinishedRising = true;
    }
}
