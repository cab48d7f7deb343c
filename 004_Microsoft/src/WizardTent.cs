/*
 * Networked tent that starts hidden and reappears locally. On the server it asks WizardTentManager
 * to keep its location while any player is inside the keep-loaded trigger.
 */
using HawkNetworking;
using UnityEngine;

public class WizardTent : HawkNetworkBehaviour
{
	[SerializeField]
	private WobblyPlayerCharacterTriggerNonNetworked keepLoadedTrigger;

	protected override void Awake()
	{
		base.Awake();
		VanishComponent.SetVisibleLocal(gameObject, bVisible: false);
		VanishComponent.ReappearLocal(gameObject);
	}

	protected override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		if (networkObject.IsServer())
		{
			// Players already inside before the subscription get no enter event, so that case is
			// handled here using the first overlapping player.
			if (keepLoadedTrigger.ContainsPlayers())
			{
				OnServerFirstPlayerEnter_KeepLoadedTrigger(keepLoadedTrigger.GetOverlappingPlayers()[0]);
			}
			keepLoadedTrigger.onServerFirstPlayerEnter += OnServerFirstPlayerEnter_KeepLoadedTrigger;
			keepLoadedTrigger.onServerLastPlayerExit += OnServerLastPlayerExit_KeepLoadedTrigger;
		}
	}

	private void OnServerFirstPlayerEnter_KeepLoadedTrigger(PlayerCharacter playerCharacter)
	{
		// The manager is found by scene search on each call; if none exists, nothing happens.
		WizardTentManager wizardTentManager = Object.FindObjectOfType<WizardTentManager>();
		if (wizardTentManager)
		{
			wizardTentManager.AddStopChangeLocation(this);
		}
	}

	private void OnServerLastPlayerExit_KeepLoadedTrigger(PlayerCharacter playerCharacter)
	{
		WizardTentManager wizardTentManager = Object.FindObjectOfType<WizardTentManager>();
		if (wizardTentManager)
		{
			wizardTentManager.RemoveStopChangeLocation(this);
		}
	}
}
