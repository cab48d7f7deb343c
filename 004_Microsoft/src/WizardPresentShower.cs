/*
 * Shows minimap icons for a local player's uncollected wizard presents and keeps that player's
 * per-scene save list in step. WizardPresentShower follows player assignment and, once a local
 * player's persistent data is loaded, shows each present GUID saved for the active scene. For each
 * player, a WizardPlayerPresentShower owns one MinimapIcon GameObject per present GUID; the icon
 * is built from WizardPresentData and destroyed on hide. Public show and hide calls can also add
 * to, remove from or clear the save list. A collected-present event from the player's unlocker
 * hides that present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns one minimap icon; Destroy removes the icon's whole GameObject.
/// </summary>
internal class WizardPlayerPresent
{
	private MinimapIcon minimapIcon;

	public WizardPlayerPresent(MinimapIcon minimapIcon)
	{
		this.minimapIcon = minimapIcon;
	}

	public void Destroy()
	{
		if (minimapIcon)
		{
			UnityEngine.Object.Destroy(minimapIcon.gameObject);
		}
	}
}
internal class WizardPlayerPresentShower
{
	private WizardPresentData wizardPresentData;

	/// <summary>
	/// Keyed by present GUID, so each present has at most one icon per player.
	/// </summary>
	private Dictionary<Guid, WizardPlayerPresent> presents = new Dictionary<Guid, WizardPlayerPresent>();

	public WizardPlayerPresentShower(WizardPresentData wizardPresentData)
	{
		this.wizardPresentData = wizardPresentData;
	}

	public void ShowPresent(Guid presentGuid, Sprite presentMinimapIcon, MinimapIconMapInfoData presentMapInfo, PlayerController controller)
	{
		// Showing an already-shown GUID, or a GUID unknown to WizardPresentData, does nothing.
		if (presents.ContainsKey(presentGuid))
		{
			return;
		}
		WizardPresent wizardPresent = wizardPresentData.GetWizardPresent(presentGuid);
		if (wizardPresent == null)
		{
			return;
		}
		MinimapIcon minimapIcon = new GameObject("Missing Present").AddComponent<MinimapIcon>();
		minimapIcon.SetInfoData(presentMapInfo);
		minimapIcon.HideAll();
		// Without an override, the icon is attached to the first GUIDComponent carrying this GUID,
		// if one exists; its position is then set from the adjusted position either way.
		if (!wizardPresent.HasOverridePosition())
		{
			GUIDComponent firstGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(presentGuid);
			if (firstGUIDComponent)
			{
				minimapIcon.SetIconTransform(firstGUIDComponent.transform);
			}
		}
		minimapIcon.transform.position = wizardPresent.PresentAdjustedPosition;
		minimapIcon.Show(controller);
		minimapIcon.SetIcon(presentMinimapIcon, MinimapCategory.Mission);
		WizardPlayerPresent value = new WizardPlayerPresent(minimapIcon);
		presents[presentGuid] = value;
	}

	public void HidePresent(Guid presentGuid)
	{
		if (presents.TryGetValue(presentGuid, out var value))
		{
			value.Destroy();
			presents.Remove(presentGuid);
		}
	}

	/// <summary>
	/// Each icon is destroyed before the map is cleared, so no GameObject is left without an owner.
	/// </summary>
	public void HideAllPresents()
	{
		foreach (KeyValuePair<Guid, WizardPlayerPresent> present in presents)
		{
			present.Value.Destroy();
		}
		presents.Clear();
	}

	public bool HasAPresentShowing()
	{
		return presents.Count > 0;
	}
}
[RequireComponent(typeof(WizardPresentData))]
public class WizardPresentShower : MonoBehaviour
{
	[SerializeField]
	private Sprite presentMinimapIcon;

	[SerializeField]
	private MinimapIconMapInfoData presentMapInfo;

	private WizardPresentData wizardPresentData;

	/// <summary>
	/// One shower per local player, created lazily in ShowPresent_Internal.
	/// </summary>
	private Dictionary<PlayerController, WizardPlayerPresentShower> wizardMissingPresentDic = new Dictionary<PlayerController, WizardPlayerPresentShower>();

	private void Awake()
	{
		wizardPresentData = GetComponent<WizardPresentData>();
	}

	private void OnEnable()
	{
		// Controllers assigned before this component was enabled are handled first, then later
		// assignments arrive through the events.
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
		GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;
	}

	private void OnDisable()
	{
		// The singleton is only iterated while it still exists; the events are unsubscribed either
		// way.
		if (UnitySingleton<GameInstance>.InstanceExists)
		{
			UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnUnassignedPlayerController);
		}
		GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		// Only local players get icons.
		if (!playerController.IsLocal())
		{
			return;
		}
		SavePlayerPersistentData playerPersistentData = playerController.GetPlayerPersistentData();
		// If persistent data is not loaded yet, showing is deferred until the load event fires.
		if (playerPersistentData == null)
		{
			playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
		}
		else
		{
			OnPersistentDataLoaded(playerController, playerPersistentData);
		}
		// A collected present is hidden through OnPresentCollected, which also removes it from the
		// save list.
		PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
		if (playerControllerUnlocker)
		{
			playerControllerUnlocker.onPresentCollected += OnPresentCollected;
		}
	}

	private void OnUnassignedPlayerController(PlayerController playerController)
	{
		if (!playerController.IsLocal())
		{
			return;
		}
		playerController.onPersistentDataLoaded -= OnPersistentDataLoaded;
		if (wizardMissingPresentDic.TryGetValue(playerController, out var value))
		{
			value.HideAllPresents();
			wizardMissingPresentDic.Remove(playerController);
		}
		PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
		if (playerControllerUnlocker)
		{
			playerControllerUnlocker.onPresentCollected -= OnPresentCollected;
		}
	}

	private void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData persistData)
	{
		// Unsubscribes first, so each registration handles at most one load.
		playerController.onPersistentDataLoaded -= OnPersistentDataLoaded;
		// A player who already has a shower is skipped, so saved presents are not shown twice.
		if (wizardMissingPresentDic.ContainsKey(playerController))
		{
			return;
		}
		// The same fixed key string is used by each save read in this class; with no wizard data,
		// nothing is shown.
		PlayerWizardData data = persistData.ExternalData.GetData<PlayerWizardData>("b1d1411f-8136-4461-98d9-b6e8ecf955d0");
		if (data == null)
		{
			return;
		}
		PlayerPresentWorldWizardData orCreatePresentWorldData = data.GetOrCreatePresentWorldData(UnitySingleton<GameInstance>.Instance.GetActiveLoadScene());
		if (orCreatePresentWorldData == null)
		{
			return;
		}
		foreach (string presentToShowGuid in orCreatePresentWorldData.GetPresentToShowGuids())
		{
			// Saved GUID strings that fail to parse are skipped.
			if (Guid.TryParse(presentToShowGuid, out var result))
			{
				ShowPresent_Internal(result, playerController);
			}
		}
	}

	private void OnPresentCollected(PlayerController controller, Guid presentGuid)
	{
		HidePresent(presentGuid, controller);
	}

	/// <summary>
	/// Needs a local player with loaded persistent data; with bAddToSaveData false, the present is
	/// shown without being saved.
	/// </summary>
	public void ShowPresent(Guid presentGuid, PlayerController controller, bool bAddToSaveData = true)
	{
		if (!controller || !controller.IsLocal() || controller.GetPlayerPersistentData() == null)
		{
			return;
		}
		if (bAddToSaveData)
		{
			PlayerWizardData data = controller.GetPlayerPersistentData().ExternalData.GetData<PlayerWizardData>("b1d1411f-8136-4461-98d9-b6e8ecf955d0");
			if (data != null)
			{
				PlayerPresentWorldWizardData orCreatePresentWorldData = data.GetOrCreatePresentWorldData(UnitySingleton<GameInstance>.Instance.GetActiveLoadScene());
				if (orCreatePresentWorldData != null)
				{
					orCreatePresentWorldData.AddPresent(presentGuid.ToString());
				}
			}
		}
		ShowPresent_Internal(presentGuid, controller);
	}

	private void ShowPresent_Internal(Guid presentGuid, PlayerController controller)
	{
		PlayerControllerUnlocker playerControllerUnlocker = controller.GetPlayerControllerUnlocker();
		// Nothing is shown without an unlocker or for a present the player has already unlocked.
		if (!playerControllerUnlocker || playerControllerUnlocker.IsPresentUnlocked(presentGuid))
		{
			return;
		}
		if (!wizardMissingPresentDic.TryGetValue(controller, out var value))
		{
			value = new WizardPlayerPresentShower(wizardPresentData);
			wizardMissingPresentDic[controller] = value;
		}
		value.ShowPresent(presentGuid, presentMinimapIcon, presentMapInfo, controller);
	}

	/// <summary>
	/// The player's shower entry is kept after hiding, so later shows reuse it.
	/// </summary>
	public void HideAll(PlayerController controller, bool bRemoveFromSaveData = true)
	{
		if (!controller || !controller.IsLocal() || controller.GetPlayerPersistentData() == null)
		{
			return;
		}
		if (bRemoveFromSaveData)
		{
			PlayerWizardData data = controller.GetPlayerPersistentData().ExternalData.GetData<PlayerWizardData>("b1d1411f-8136-4461-98d9-b6e8ecf955d0");
			if (data != null)
			{
				PlayerPresentWorldWizardData orCreatePresentWorldData = data.GetOrCreatePresentWorldData(UnitySingleton<GameInstance>.Instance.GetActiveLoadScene());
				if (orCreatePresentWorldData != null)
				{
					orCreatePresentWorldData.ClearAll();
				}
			}
		}
		if (wizardMissingPresentDic.TryGetValue(controller, out var value))
		{
			value.HideAllPresents();
		}
	}

	/// <summary>
	/// With bRemoveFromSaveData false, the icon is hidden but the present stays saved and comes
	/// back on the next load.
	/// </summary>
	public void HidePresent(Guid presentGuid, PlayerController controller, bool bRemoveFromSaveData = true)
	{
		if (!controller || !controller.IsLocal() || controller.GetPlayerPersistentData() == null)
		{
			return;
		}
		if (bRemoveFromSaveData)
		{
			PlayerWizardData data = controller.GetPlayerPersistentData().ExternalData.GetData<PlayerWizardData>("b1d1411f-8136-4461-98d9-b6e8ecf955d0");
			if (data != null)
			{
				PlayerPresentWorldWizardData orCreatePresentWorldData = data.GetOrCreatePresentWorldData(UnitySingleton<GameInstance>.Instance.GetActiveLoadScene());
				if (orCreatePresentWorldData != null)
				{
					orCreatePresentWorldData.RemovePresent(presentGuid.ToString());
				}
			}
		}
		HidePresent_Internal(presentGuid, controller);
	}

	private void HidePresent_Internal(Guid presentGuid, PlayerController controller)
	{
		if (wizardMissingPresentDic.TryGetValue(controller, out var value))
		{
			value.HidePresent(presentGuid);
		}
	}

	public bool HasAPresentShowing(PlayerController controller)
	{
		if (wizardMissingPresentDic.TryGetValue(controller, out var value))
		{
			return value.HasAPresentShowing();
		}
		// A player who never had a shower has nothing showing.
		return false;
	}
}
