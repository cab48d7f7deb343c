/*
 * Global singleton canvas that drives the save flow: the player picks a world slot, then a player
 * slot within it. PlaySlotSelectionSystem waits in a coroutine until save info is loaded, then
 * shows the slot selector and passes the chosen slot to the player selector. On a player pick it
 * makes that slot active, records the player index on it and invokes the caller's callback.
 * Showing one selector hides the other.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class UISaveSystemCanvasInstance : UnitySingleton<UISaveSystemCanvas>
{
}

[UnitySingleton( UnitySingletonAttribute.Type.Global, true, prefabPath: "Prefabs/UI/SaveSystem-Canvas" )]
public class UISaveSystemCanvas : UICanvas
{
	[SerializeField]
	private UISaveSlotSelector saveSystemLoad;

	[SerializeField]
	private UISavePlayerSelector playerSelector;

	[SerializeField]
	private LocalizedString selectAWorldText;
	
	[SerializeField]
	private LocalizedString newGameText;

	private Coroutine waitForSaveInfoCoroutine;

	/// <summary>
	/// Both selectors start with ForceHide, so neither is visible until a Show call.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		if (saveSystemLoad)
		{
			saveSystemLoad.ForceHide();
		}

		if (playerSelector)
		{
			playerSelector.ForceHide();
		}
	}

	public void ShowSaveSlotSelector( Action<SaveSlotInfoData> onLoaded, string title, bool bShowEmptySlots,
	                                  string emptyTitle = null )
	{
		if ( playerSelector )
		{
			playerSelector.Hide();
		}

		if ( saveSystemLoad )
		{
			saveSystemLoad.Show( onLoaded, title, bShowEmptySlots, emptyTitle );
		}
	}

	public void ShowPlayerSelector( Action<int> onSlotPicked, SaveSlotInfoData slotInfo,
	                                PlayerController playerController = null, Action onBackButtonPressed = null )
	{
		if ( saveSystemLoad )
		{
			saveSystemLoad.Hide();
		}

		// With a null slotInfo the slot selector is still hidden, but the player selector is left
		// as it was.
		if ( slotInfo != null && playerSelector )
		{
			playerSelector.Show( slotInfo, onSlotPicked, playerController, onBackButtonPressed );
		}
	}
	
	public void ShowPlayerSelector( Action<int> onSlotPicked, PlayerController playerController = null )
	{
		// Uses the active slot's data; if GetActiveSlotData returns null, the overload above shows
		// nothing.
		ShowPlayerSelector( onSlotPicked, SaveGameManager.Instance.GetActiveSlotData(), playerController );
	}

	/// <summary>
	/// Runs the full selection, then CheckTutorial: its first callback starts Play on WobblyIsland
	/// with the Game filter, and its second invokes onComplete. Without a GameInstance, onComplete
	/// is never called.
	/// </summary>
	public void PlaySlotSelectionSystem_HostOwnIfTutorial( Action onComplete )
	{
		PlaySlotSelectionSystem(() =>
		{
			if (UnitySingleton<GameInstance>.Instance)
			{
				UnitySingleton<GameInstance>.Instance.CheckTutorial( () =>
				{
					UnitySingleton<GameInstance>.Instance.Play( false, LoadScene.WobblyIsland, WobblyNetworkFilter.Game, true );
				},
				() =>
				{
					onComplete?.Invoke();
				} );
			}
		});
	}
	
	public void PlaySlotSelectionSystem( Action onComplete )
	{
		// Restarting stops any pending wait, so only one flow is queued; the back button in the
		// player selector re-enters here with the same onComplete.
		if ( waitForSaveInfoCoroutine != null )
		{
			StopCoroutine( waitForSaveInfoCoroutine );
		}

		waitForSaveInfoCoroutine = StartCoroutine( WaitForSaveInfo( () =>
		                                                            {
			                                                            ShowSaveSlotSelector( ( x ) =>
			                                                            {
				                                                            ShowPlayerSelector( slotPicked =>
				                                                                               {
					                                                                               SaveGameManager.Instance
						                                                                               .SetActiveSlot(
							                                                                                slot =>
							                                                                                {
								                                                                                // The player index is written inside SetActiveSlot's
								                                                                                // callback and onComplete fires after it, so callers
								                                                                                // see the slot already active and updated.
								                                                                                slot.lastSelectedPlayerSlot =
									                                                                                slotPicked;
									                                                                                onComplete?.Invoke();
								                                                                                }
							                                                                               , x.GetSaveSlot() );
				                                                                               }, x, onBackButtonPressed: () =>
			                                                                                     {
				                                                                                     PlaySlotSelectionSystem( onComplete );
			                                                                                     });
		                                                            },
			                                                            selectAWorldText.GetLocalizedString(), true, newGameText.GetLocalizedString() );
					                                            } ) );
	}

	private IEnumerator WaitForSaveInfo( Action onLoaded )
	{
		SaveGameManager saveManager = SaveGameManager.Instance;
		// The manager is read once; if it is null, the wait ends at once and the flow continues
		// without save info.
		while ( saveManager != null && saveManager.GetSaveInfoData() == null )
		{
			yield return null;
		}

		onLoaded?.Invoke();
		// Cleared after onLoaded so that later calls know no wait is pending.
		waitForSaveInfoCoroutine = null;
	}

	public bool IsShowingPlayerSelect()
	{
		return playerSelector && playerSelector.IsShowing();
	}
}
