using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Keeps one row per assigned player controller while the pause menu is enabled.
/// </summary>
public class UIPauseMenuPlayers : UIElement
{
	/* Variables */

	[SerializeField] private UIPauseMenuPlayerData playerDataPrefab;
	[SerializeField] private RectTransform content;

	private List<UIPauseMenuPlayerData> players = new List<UIPauseMenuPlayerData>();

	/* Functions */

	protected override void OnEnable()
	{
		base.OnEnable();

		// Clears first so rows left from an earlier enable are not duplicated by the iteration
		// below.
		ClearPlayers();

		if(UnitySingleton<GameInstance>.Instance)
		{
			// Builds rows for players assigned before this enable; the events below only report
			// players assigned later.
			UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
		}

		GameInstance.onAssignedPlayerController   += OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		GameInstance.onAssignedPlayerController   -= OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;

		ClearPlayers();
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		if(playerDataPrefab)
		{
			UIPauseMenuPlayerData instance = Instantiate<UIPauseMenuPlayerData>(playerDataPrefab, content, false);
			if(instance)
			{
				instance.SetPlayer(playerController);
				players.Add(instance);
			}
		}
	}

	private void OnUnassignedPlayerController(PlayerController playerController)
	{
		// Finds only the first matching row; with no match nothing is removed.
		UIPauseMenuPlayerData playerData = players.Find((x) => x.GetPlayerController() == playerController);
		if(playerData)
		{
			Destroy(playerData.gameObject);
			players.Remove(playerData);
		}
	}

	private void ClearPlayers()
	{
		foreach(UIPauseMenuPlayerData instance in players)
		{
			if(instance)
			{
				Destroy(instance.gameObject);
			}
		}
		players.Clear();
	}
}
