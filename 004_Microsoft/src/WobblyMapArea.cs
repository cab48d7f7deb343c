/*
 * Loads its map data for local players while they are inside a trigger and unloads it when they
 * leave. At network start, players already inside are loaded before the enter and exit events are
 * hooked. On destroy, every player still inside is unloaded.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

public class WobblyMapArea : HawkNetworkSubBehaviour
{
	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;
	[SerializeField]
	private WobblyMapDataScriptableObject[] wobblyMaps;

	// ---------------

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Players already inside are loaded directly, since they were in the trigger before the
		// enter event was hooked.
		foreach (PlayerCharacter playerCharacter in characterTrigger.GetOverlappingLocalPlayers())
		{
			OnLocalPlayerEnter(playerCharacter);
		}

		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
		characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
	}

	private void OnDestroy()
	{
		foreach (PlayerCharacter playerCharacter in characterTrigger.GetOverlappingLocalPlayers())
		{
			// Destroyed characters are skipped.
			if (playerCharacter)
			{
				OnLocalPlayerExit(playerCharacter);
			}
		}
	}

	// ---------------

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (wobblyMaps != null)
		{
			for (int i = 0; i < wobblyMaps.Length; i++)
			{
				// Every map in the array is loaded for this player's controller.
				wobblyMaps[i].Load(playerCharacter.GetPlayerController());
			}
		}
	}

	private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		if (wobblyMaps != null)
		{
			for (int i = 0; i < wobblyMaps.Length; i++)
			{
				wobblyMaps[i].Unload(playerCharacter.GetPlayerController());
			}
		}
	}
}
