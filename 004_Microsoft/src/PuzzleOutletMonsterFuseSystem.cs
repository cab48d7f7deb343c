/*
 * Checks the fuse slots when Check is called on the server. If every assigned slot holds a fuse, a
 * buffered RPC makes all machines play the success sound and tComplete. Otherwise they play the
 * wrong sound and tWrong. IsComplete stays false until the complete animation reaches
 * AnimationEvent_End. The wrong animation's AnimationEvent_Wrong plays the particle on the first
 * empty slot.
 */
using HawkNetworking;
using UnityEngine;

public class PuzzleOutletMonsterFuseSystem : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_COMPLETE;

	private byte RPC_CLIENT_WRONG;

	[SerializeField]
	private PuzzleOutletMonsterFusePlacement[] placements;

	[SerializeField]
	private Animator completeAnimator;

	[SerializeField]
	[FMODUnity.EventRef]
	private string successSound;

	[SerializeField]
	[FMODUnity.EventRef]
	private string wrongSound;

	[SerializeField]
	private SoundRoomData soundRoom;

	private bool bAnimating;

	private bool bIsComplete;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		this.RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientComplete));

		this.RPC_CLIENT_WRONG = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientWrong));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public void Check()
    {
		// Checks are ignored while the completion animation plays and after completion.
		if (this.networkObject == null || !this.networkObject.IsServer() || this.bAnimating)
		{
			return;
		}

		if(this.bIsComplete == true)
        {
			return;
        }

		bool bComplete = true;

		if(this.placements != null)
        {
			for (int i = 0; i < this.placements.Length; i++)
			{
				// Null entries count as filled. For example, slots [filled, empty, filled] stop at
				// index 1 and the wrong RPC is sent.
				if (!this.placements[i] || this.placements[i].IsFusePlaced())
				{
					continue;
				}

				bComplete = false;

				break;
			}
		}

		if (bComplete)
		{
			// AllBuffered lets clients that join later also reach the completed state.
			this.networkObject.SendRPC(this.RPC_CLIENT_COMPLETE, true, RPCRecievers.AllBuffered);
		}
		else
        {
			this.networkObject.SendRPC(this.RPC_CLIENT_WRONG, RPCRecievers.All);
		}
    }

	public void AnimationEvent_Wrong()
    {
		if(this.placements != null)
        {
			for(int i = 0; i < this.placements.Length; i++)
            {
				if (!this.placements[i] || this.placements[i].IsFusePlaced())
				{
					continue;
				}

				this.placements[i].PlayWrongParticle();

				break;
			}
		}
    }

	public void AnimationEvent_End()
    {
		this.bAnimating = false;
    }

	private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
	{
		if(string.IsNullOrEmpty(this.successSound) == false)
        {
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.successSound, this.transform.position);
		}

		// Completion is recorded only when completeAnimator is assigned.
		if (this.completeAnimator)
		{
			this.completeAnimator.SetTrigger("tComplete");

			this.bAnimating = true;

			this.bIsComplete = true;
		}
	}

	private void ClientWrong(HawkNetReader reader, HawkRPCInfo info)
	{
		if (string.IsNullOrEmpty(this.wrongSound) == false)
		{
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.wrongSound, this.transform.position);
		}

		if (this.completeAnimator)
        {
			this.completeAnimator.SetTrigger("tWrong");
		}
    }

	public bool IsComplete()
    {
		// True only once completion is recorded and its animation has ended.
		return this.bIsComplete && !this.bAnimating;
    }
}
