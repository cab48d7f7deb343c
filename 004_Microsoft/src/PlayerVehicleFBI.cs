/*
 * Sets the siren animator's bSirenOn flag on each horn state change reported by the road vehicle,
 * subscribing when the network object starts.
 */
using UnityEngine;
using HawkNetworking;

public class PlayerVehicleFBI : HawkNetworkSubBehaviour
{
	[SerializeField] private Animator sirenAnimator = null;

	public override void NetworkStart( HawkNetworkObject networkObject )
	{
		base.NetworkStart( networkObject );
		GetComponent<PlayerVehicleRoad>().onHornStateChanged.AddCallback( OnHornStateChanged );
	}

	void OnHornStateChanged(bool bHornOn)
	{
		if(sirenAnimator)
		{
			sirenAnimator.SetBool( "bSirenOn", bHornOn );
		}
	}
}
