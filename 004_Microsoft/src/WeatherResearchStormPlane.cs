using HawkNetworking;
using System.Collections;
using UnityEngine;

/// <summary>
/// This handles ejecting people onto their parachutes
/// </summary>
public class WeatherResearchStormPlane : HawkNetworkSubBehaviour
{
	[SerializeField] private Animator animator;
	[SerializeField] private Transform fakeTransform;
	[SerializeField] private Rigidbody planeRigidbody;

	private void Awake()
	{
		//Have the animator disabled until the server starts it
		animator.enabled = false;
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		if ( networkObject.IsServer() )
		{
			animator.enabled = networkObject.IsServer();
			StartCoroutine(ServerSyncPhysics());
		}
	}

	public void ServerEvacuateAllPlayersFromSeats()
	{
		ActionEnterExitInteract[] actionEnterExitInteracts = GetComponentsInChildren<ActionEnterExitInteract>();
		foreach ( ActionEnterExitInteract interactAction in actionEnterExitInteracts )
		{
			//We don't want people to be in knockout stasis when evacuating
			interactAction.SetShouldKnockoutbPlayerIfGoingFast(false);
			//Eject the player instantly, be they in the middle of transition
			interactAction.EvacuateAll(false);
		}
	}

	private IEnumerator ServerSyncPhysics()
	{
		WaitForFixedUpdate waitFixedUpdate = new WaitForFixedUpdate();

		while ( true )
		{
			yield return waitFixedUpdate;

			// MovePosition and MoveRotation move the plane body along the animated transform
			// during physics so that riders are carried with it.
			planeRigidbody.MovePosition(fakeTransform.position);
			planeRigidbody.MoveRotation(fakeTransform.rotation);
		}
	}
}
