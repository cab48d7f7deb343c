/*
 * Makes a floor tile fall when an unstable tile is hit or after a Trigger delay, and can play a
 * pre-fall animation first. Only the server runs Fall. It spawns the dynamic falling block, sends
 * clients the block's network id, and destroys this tile after 0.5 seconds and the block after 2
 * seconds. Clients hide the tile only once the block exists locally, then play the drop sound.
 * onFall is raised on the server right after the spawn request.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleFallingFloor : StaticObject
{
	private byte RPC_CLIENT_REPLACE;

	private byte RPC_CLIENT_ANIMATION_PRE_FALL;

	[FMODUnity.EventRef]
	[SerializeField]
	private string replaceSound = "event:/Objects/Temple/Objects_FloorTile_Drop";

	[SerializeField]
	private bool bUnstable = true;

	[SerializeField]
	private GameObject dynamicFallingBlock;

	[SerializeField]
	private SoundRoomData soundRoom;

	[SerializeField]
	private Animator animator;

	[SerializeField]
	private string animationTriggerPreFall = "tFall";

	private bool bReplace;

	private bool bAnimationPlayed;

	private Coroutine fallCoroutine;

	public System.Action<PuzzleFallingFloor> onFall;

	protected override void Awake()
	{
		base.Awake();

		if(this.animator)
        {
			// Evaluates the animator once with a zero time step so its starting pose applies
			// before the first frame.
			this.animator.Update(0.0f);
		}
	}

	protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		this.RPC_CLIENT_REPLACE = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientReplace));

		this.RPC_CLIENT_ANIMATION_PRE_FALL = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientAnimationPreFall));
	}

    public void Trigger(bool bOverride, float seconds)
	{
		// A new Trigger replaces any pending timer instead of running a second one.
		if(this.fallCoroutine != null)
        {
			this.StopCoroutine(this.fallCoroutine);
        }

		// Coroutines cannot start on an inactive object, so an inactive tile ignores Trigger.
		if (this.gameObject.activeInHierarchy)
		{
			this.fallCoroutine = this.StartCoroutine(this.TriggerCoroutineFall(bOverride, seconds));
        }
    }

	private IEnumerator TriggerCoroutineFall(bool bOverride, float seconds)
	{
		yield return new WaitForSeconds(seconds);

		// With an animator, bOverride is not passed on, and the fall then comes from
		// AnimationEvent_Fall, which calls Fall without an override.
		if (this.animator)
		{
			this.AnimationPreFall();
		}
		else
		{
			this.Fall(bOverride);
		}
	}

	public void Fall(bool bOverride = false)
	{
		// bReplace makes Fall run only once. Clients return here and wait for the replace RPC.
		if (this.bReplace || this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}

		// A stable tile falls only when bOverride is true.
		if(this.bUnstable == false && bOverride == false)
        {
			return;
        }

		this.bReplace = true;

		if(this.dynamicFallingBlock)
		{
			NetworkPrefab.SpawnNetworkPrefab(this.dynamicFallingBlock, (HawkNetworkBehaviour networkBehaviour) => 
			{
				if (networkBehaviour)
				{
					this.networkObject.SendRPC(this.RPC_CLIENT_REPLACE, RPCRecievers.All, networkBehaviour.networkObject.GetNetworkID());

					networkBehaviour.networkObject.Destroy(2.0f);
				}

				this.networkObject.Destroy(0.5f);

				return;
			}, transform.position, transform.rotation);
		}
		else
		{
			this.networkObject.Destroy();
		}

		if(this.onFall != null)
        {
			onFall(this);
        }
	}

	private void AnimationEvent_Fall()
    {
		this.Fall();
    }

	private void AnimationPreFall_Internal()
    {
		if (this.animator)
		{
			this.animator.SetTrigger(this.animationTriggerPreFall);
		}
	}

	private void AnimationPreFall()
	{
		if (this.networkObject == null || !this.networkObject.IsServer() || this.bAnimationPlayed)
		{
			return;
		}

		this.bAnimationPlayed = true;

		// Clients play the pre-fall animation too, but their AnimationEvent_Fall calls stop at the
		// server check in Fall.
		this.networkObject.SendRPC(this.RPC_CLIENT_ANIMATION_PRE_FALL, RPCRecievers.All);

		this.AnimationPreFall_Internal();
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (this.bUnstable)
		{
			// Hits from a falling block are ignored, so a dropping block does not set off the
			// tiles it lands on.
			if(collision.collider.GetComponentElseParent<PuzzleFallingFloorDynamic>())
            {
				return;
            }

			if (this.animator)
			{
				this.AnimationPreFall();
			}
			else
			{
				this.Fall();
			}
		}
	}

    private void ClientAnimationPreFall(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
		this.AnimationPreFall_Internal();
	}

    private void ClientReplace(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		uint dynamicObjectNetworkId = reader.ReadUInt32();

		// Waits until the spawned block exists locally before hiding the tile, so the tile does
		// not disappear before its replacement is there.
		StartCoroutine(HawkNetworking.NetworkCoroutine.WaitUntillNetworkObjectAvaliable(dynamicObjectNetworkId, (HawkNetworking.HawkNetworkBehaviour x) =>
		{
			this.gameObject.SetActive(false);

			if (string.IsNullOrEmpty(this.replaceSound) == false)
			{
				WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.replaceSound, this.transform.position);
			}
		}));
	}
}
