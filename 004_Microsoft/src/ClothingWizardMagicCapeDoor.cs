/*
 * Runs a spawned door's life. Each copy starts its spawn animation on Awake, and the server alone
 * runs a timer that calls ServerHide after lastForSeconds. Hiding runs once and blocks passage
 * through a child TransitionDoor. One second later it tells all receivers to play the hide clip
 * and schedules the object's destruction.
 */
using HawkNetworking;
using UnityEngine;

public class ClothingWizardMagicCapeDoor : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_HIDE;

	[SerializeField]
	private new Animation animation;

	[SerializeField]
	private AnimationClip spawnedDoorClip;

	[SerializeField]
	private AnimationClip hideDoorClip;

	[SerializeField]
	private float lastForSeconds = 10f;

	private bool bHideActivated;

	protected override void Awake()
	{
		base.Awake();
		animation.Play(spawnedDoorClip.name);
		// Sampling applies the clip's first frame at once, before the animation next updates.
		animation.Sample();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_HIDE = networkObject.RegisterRPC(ClientHide);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			StartCoroutine(ServerLifetime_Enumerator());
		}
	}

	public void ServerHide()
	{
		// bHideActivated makes the hide run once, whether the lifetime timer or the cape asks
		// first.
		if (networkObject == null || !networkObject.IsServer() || bHideActivated)
		{
			return;
		}
		bHideActivated = true;
		StartCoroutine(ServerHide_Enumerator());
	}

	private System.Collections.IEnumerator ServerHide_Enumerator()
	{
		TransitionDoor transitionDoor = GetComponentInChildren<TransitionDoor>();
		if (transitionDoor)
		{
			transitionDoor.isPlayerAllowedThroughTrigger.AddCallback((PlayerController x) => false);
		}
		yield return new WaitForSeconds(1f);
		// Destruction waits for the hide clip plus one second, so with a 2-second clip the object
		// goes 3 seconds after this call.
		networkObject.Destroy(hideDoorClip.length + 1f);
		networkObject.SendRPC(RPC_CLIENT_HIDE, RPCRecievers.All);
	}

	private void ClientHide(HawkNetReader reader, HawkRPCInfo info)
	{
		if (animation && hideDoorClip)
		{
			animation.Play(hideDoorClip.name);
		}
	}

	private System.Collections.IEnumerator ServerLifetime_Enumerator()
	{
		yield return new WaitForSeconds(lastForSeconds);
		ServerHide();
	}
}
