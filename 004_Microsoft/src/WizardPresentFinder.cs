/*
 * Runs an interaction in which a player sits at a seat while a present is chosen and revealed.
 * Interacting starts DialogCutscene, which plays a local dialog and then a prompt. The prompt's
 * buttons call Purchase, which charges price for a random locked present, or LookAtExisting, which
 * replays the first stored present for free. Both lead into MagicFindPresentCutscene, which
 * animates, may reveal the present on the map, plays its dialog and hands control back.
 * bAwaitingLocalInput and magicPresentCoroutine carry state between these coroutines and the
 * prompt callbacks, and IsAllowedToInteract reads both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine.Localization;
using UnityEngine;
using Random = UnityEngine.Random;

public class WizardPresentFinder : HawkNetworkBehaviour
{
	[SerializeField] private ActionInteractBasic actionInteract;
	[SerializeField] private ActionEnterExitInteract seatInteract;
	[SerializeField] private Animation animation;
	[SerializeField] private MissionCommonComponentAnimation preDialogAnimation;
	[SerializeField] private MissionCommonComponentAnimation postDialogAnimation;
	[SerializeField] private AnimationClip[] findPresentClips;
	[SerializeField] private AnimationClip[] existingPresentClips;
	[SerializeField] private CameraFocusTransition dialogCamera;
	[Header("Dialog")]
	[SerializeField] private LocalizedString promptTitle;
	[SerializeField] private LocalizedString promptDesc_PresentsAvaliable;
	[SerializeField] private LocalizedString promptDesc_PresentsNotAvaliable;
	[SerializeField] private LocalizedString promptDesc_PresentsExist;
	[SerializeField] private LocalizedString promptOption_PresentsExist_Purchase;
	[SerializeField] private LocalizedString promptOption_PresentsExist_LookAtExisting;
	[SerializeField] private LocalizedString promptOption_PresentsExist_Exit;
	[SerializeField] private MissionDialogScriptableObject newPresentDialog;
	[SerializeField] private MissionDialogScriptableObject existingPresentDialog;

	[SerializeField] private int price = 100;

	/// <summary>
	/// True only while a prompt is on screen. A button callback clears it, which ends the prompt
	/// coroutine's wait and reopens interaction.
	/// </summary>
	private bool bAwaitingLocalInput = false;
	/// <summary>
	/// Non-null while a find cutscene runs and cleared at its end, which keeps new interactions
	/// refused in the meantime.
	/// </summary>
	private Coroutine magicPresentCoroutine = null;

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		
		actionInteract.onInteract += OnInteract;
		actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
	}

	private void OnInteract(PlayerController controller)
	{
		StartCoroutine(DialogCutscene(controller));
	}

	private IEnumerator DialogCutscene_PromptExistingPresent(PlayerController controller)
	{
		if (controller)
		{
			PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
				if (promptCanvas)
				{
					// The flag is raised only once a canvas exists. If any UI piece is missing, it
					// stays false and the wait below returns at once.
					string desc = promptDesc_PresentsExist.GetLocalizedString(price);
					bAwaitingLocalInput = true;
					string purchaseLabel = promptOption_PresentsExist_Purchase.GetLocalizedString();
					string lookAtExistingLabel = promptOption_PresentsExist_LookAtExisting.GetLocalizedString();
					string exitLabel = promptOption_PresentsExist_Exit.GetLocalizedString();
					
					// Each button clears the flag before acting, so a purchase or look-again
					// starts its own coroutine while this prompt coroutine finishes.
					promptCanvas.ShowPrompt(promptTitle.GetLocalizedString(), desc, 
						new PromptButtonAction(purchaseLabel, () =>
						{
							bAwaitingLocalInput = false;
							Purchase(controller);
						}),
						new PromptButtonAction(lookAtExistingLabel, () =>
						{
							bAwaitingLocalInput = false;
							LookAtExisting(controller);
						}),
						new PromptButtonAction(exitLabel, () =>
						{
							bAwaitingLocalInput = false;
						}));
				}
			}
		}

		// Waits until a button callback clears the flag, so this waits for the player's choice.
		// While the prompt is up the flag stays true, which blocks interaction.
		yield return new WaitUntil(() => !bAwaitingLocalInput);
	}

	private IEnumerator DialogCutscene_PromptNewPresent(PlayerController controller)
	{
		if (controller)
		{
			PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
				if (promptCanvas)
				{
					string desc = promptDesc_PresentsAvaliable.GetLocalizedString(price);
					bAwaitingLocalInput = true;
					string purchaseLabel = promptOption_PresentsExist_Purchase.GetLocalizedString();
					string exitLabel = promptOption_PresentsExist_Exit.GetLocalizedString();
					
					promptCanvas.ShowPrompt(promptTitle.GetLocalizedString(), desc, 
						new PromptButtonAction(purchaseLabel, () =>
						{
							bAwaitingLocalInput = false;
							Purchase(controller);
						}),
						new PromptButtonAction(exitLabel, () =>
						{
							bAwaitingLocalInput = false;
						}));
				}
			}
		}

		yield return new WaitUntil(() => !bAwaitingLocalInput);
	}

	/// <summary>
	/// Wraps the conversation in a WorldMissionManager cutscene for this controller. StopCutscene
	/// runs at the end even when no WizardPresentShower is found, in which case the camera, dialog
	/// and prompt are skipped.
	/// </summary>
	private IEnumerator DialogCutscene(PlayerController controller)
	{
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controller, false);
		
		WizardPresentShower presentShower = FindObjectOfType<WizardPresentShower>();

		List<PlayerController> controllers = new List<PlayerController>();
		controllers.Add(controller);
		
		if (preDialogAnimation)
		{
			preDialogAnimation.PlayState();
		}

		if (presentShower)
		{
			controller.SetOwnerCameraFocus(dialogCamera, true);
			if (dialogCamera)
			{
				yield return new WaitForSeconds(dialogCamera.GetDuration());
			}

			// A player who already has a present showing may buy another or look again. Otherwise
			// the only choices are to buy or leave.
			if (presentShower.HasAPresentShowing(controller))
			{
				if (existingPresentDialog)
				{
					yield return existingPresentDialog.PlayDialogLocally(controllers);
				}
				// The camera goes back before the prompt opens.
				controller.SetOwnerCameraFocusPrevious();
				yield return DialogCutscene_PromptExistingPresent(controller);
			} else
			{
				if (newPresentDialog)
				{
					yield return newPresentDialog.PlayDialogLocally(controllers);
				}
				controller.SetOwnerCameraFocusPrevious();
                yield return DialogCutscene_PromptNewPresent(controller);
			}
		}
		
		if (postDialogAnimation)
		{
			postDialogAnimation.PlayState();
		}

		// A find cutscene started from a prompt button keeps running as its own coroutine after
		// this stops.
		UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controller);
	}

	private void LookAtExisting(PlayerController controller)
	{
		// Reads this player's stored data under a fixed key, then the entry for the scene now
		// loaded.
		PlayerWizardData wizardData = controller.GetPlayerPersistentData().ExternalData.GetData<PlayerWizardData>("b1d1411f-8136-4461-98d9-b6e8ecf955d0");
		if (wizardData != null)
		{
			PlayerPresentWorldWizardData presentWorldData =
				wizardData.GetOrCreatePresentWorldData(UnitySingleton<GameInstance>.Instance.GetActiveLoadScene());
			if (presentWorldData != null)
			{
				string[] presentToShowGuids = presentWorldData.GetPresentToShowGuids();
				// Only the first stored GUID is shown again. If the list is empty or that entry
				// fails to parse, nothing starts.
				if (presentToShowGuids != null && presentToShowGuids.Length > 0 && Guid.TryParse(presentToShowGuids[0], out Guid presentToFindGuid))
				{
					// This path uses existingPresentClips and charges nothing.
					magicPresentCoroutine = StartCoroutine(MagicFindPresentCutscene(controller, presentToFindGuid, existingPresentClips));
				}
			}
		}
	}

	private void Purchase(PlayerController controller)
	{
		if (!controller)
		{
			return;
		}
		
		PlayerControllerEmployment playerControllerEmployment = controller.GetPlayerControllerEmployment();
		if (!playerControllerEmployment)
		{
			return;
		}
		
		// The check fails only for a positive price above the local money. With 80 money and a
		// price of 100, 80 - 100 = -20, so the not-enough-money prompt appears. A price of zero or
		// less always passes.
		if (playerControllerEmployment.GetLocalMoney() - price < 0 && price > 0)
		{
			StartCoroutine(WaitNotEnoughMoney(controller));
			return;
		}
		
		SavePlayerPersistentData savePlayerPersistentData = controller.GetPlayerPersistentData();
		if (savePlayerPersistentData == null)
		{
			return;
		}
		
		// Candidates are every present GUID that parses; strings that fail to parse are skipped.
		string[] allPresents = UnitySingleton<PresentManager>.Instance.GetAllPresentGuids();
		List<Guid> allPresentGuids = new List<Guid>();
		foreach (string presentString in allPresents)
		{
			if (Guid.TryParse(presentString, out Guid presentGuid))
			{
				allPresentGuids.Add(presentGuid);
			}
		}
		
		// Remove existing presents from the list
		allPresentGuids.RemoveAll(x => savePlayerPersistentData.MiscData.presentsUnlocked.Contains(x));

		// Money is taken only when at least one present is still locked. With 5 presents and all 5
		// unlocked, the count is 0, so the player is told none are left and keeps the money.
		if (allPresentGuids.Count > 0)
		{
			playerControllerEmployment.UpdateMoney(-price);

			// Integer Random.Range excludes its maximum, so the index stays within 0 to Count - 1.
			int randomIdx = Random.Range(0, allPresentGuids.Count);
			magicPresentCoroutine = StartCoroutine(MagicFindPresentCutscene(controller, allPresentGuids[randomIdx], findPresentClips));
			return;
		}

		ShowNoPresentsLeft(controller);
	}

	private IEnumerator WaitNotEnoughMoney(PlayerController controller)
	{
		yield return null;
		if (controller)
		{
			UIPlayerBasedPromptCanvas promptCanvas = controller.GetPlayerBasedUI().GetUIPromptCanvas();
			promptCanvas.ShowPrompt_NotEnoughMoney();
		}
	}

	private void ShowNoPresentsLeft(PlayerController controller)
	{
		StartCoroutine(_ShowNoPresentsLeft(controller));
	}

	private IEnumerator _ShowNoPresentsLeft(PlayerController controller)
	{
        yield return null;
		if (controller)
		{
			UIPlayerBasedPromptCanvas promptCanvas = controller.GetPlayerBasedUI().GetUIPromptCanvas();
			if (promptCanvas)
			{
				string desc = promptDesc_PresentsNotAvaliable.GetLocalizedString(price);
				WobblyNetworkErrorData networkErrorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
				if (networkErrorData != null)
				{
					string okLabel = networkErrorData.ui_ok.GetLocalizedString();
					promptCanvas.ShowPrompt(promptTitle.GetLocalizedString(), desc,
						new PromptButtonAction(okLabel, null));
				}
			}
		}
	}

	private IEnumerator MagicFindPresentCutscene(PlayerController controller, Guid presentToFindGuid, AnimationClip[] clips)
	{
		yield return null;

		if (seatInteract)
		{
			// The seat and gameplay input are taken here and given back at the end: the seat is
			// left, the ball texture released and input re-enabled.
			seatInteract.RequestEnter(controller);
		}

		WizardPresent wizardPresent = null;
		PlayerControllerInputManager inputManager = null;
		WizardPresentFinderBall presentFinderBall = null;
		if (controller)
		{
			inputManager = controller.GetPlayerControllerInputManager();
			if (inputManager)
			{
				inputManager.DisableGameplayInput(this);
			}

			presentFinderBall = GetComponentInChildren<WizardPresentFinderBall>();

			SavePlayerPersistentData savePlayerPersistentData = controller.GetPlayerPersistentData();
			if (savePlayerPersistentData != null)
			{
				string[] allPresents = UnitySingleton<PresentManager>.Instance.GetAllPresentGuids();
				{
					List<Guid> allPresentGuids = new List<Guid>();
					foreach (string presentString in allPresents)
					{
						if (Guid.TryParse(presentString, out Guid presentGuid))
						{
							allPresentGuids.Add(presentGuid);
						}
					}

					// Remove existing presents from the list
					allPresentGuids.RemoveAll(x => savePlayerPersistentData.MiscData.presentsUnlocked.Contains(x));
					
					if (presentFinderBall)
					{
						WizardTentManager tentManager = FindObjectOfType<WizardTentManager>();
						if (tentManager)
						{
							WizardPresentData wizardPresentData = tentManager.GetWizardPresentData();
							if (wizardPresentData)
							{
								// The chosen GUID is looked up and passed to the ball, which
								// starts loading its location texture. wizardPresent stays null
								// without a ball, tent manager or data, and then both the map
								// reveal and the present dialog below are skipped.
								wizardPresent = wizardPresentData.GetWizardPresent(presentToFindGuid);
								if (presentFinderBall)
								{
									presentFinderBall.SetWizardPresent(wizardPresent);
								}
							}
						}
					}
				}
			}
		}

		if (animation && clips != null)
		{
			int idx = Random.Range(0, clips.Length);
			AnimationClip clip = clips[idx];
			if (clip)
			{
				animation.Play(clip.name);
			}

			// Waits one frame before polling isPlaying, then waits until playback ends.
			yield return null;

			yield return new WaitUntil(() => !animation.isPlaying);
		}
		
		if (preDialogAnimation)
		{
			preDialogAnimation.PlayState();
		}
		
		// A present flagged for the map gets the map reveal. Otherwise all presents shown for this
		// player are hidden.
		if (wizardPresent != null && wizardPresent.bShowOnMap)
		{
			yield return ShowAndAddToMap(presentToFindGuid, controller);
		} else
		{
			WizardPresentShower presentShower = FindObjectOfType<WizardPresentShower>();
			if (presentShower && controller)
			{
				presentShower.HideAll(controller);
			}
		}

		if (wizardPresent != null && wizardPresent.wizardDialog && controller)
		{
			if (dialogCamera)
			{
				controller.SetOwnerCameraFocus(dialogCamera, true);
				yield return new WaitForSeconds(dialogCamera.GetDuration());
			}
			
			List<PlayerController> controllers = new List<PlayerController>();
			controllers.Add(controller);
			yield return wizardPresent.wizardDialog.PlayDialogLocally(controllers);
		}
		
		if (postDialogAnimation)
		{
			postDialogAnimation.PlayState();
		}

		if (seatInteract)
		{
			seatInteract.RequestExit(controller);
		}

		if (presentFinderBall)
		{
			presentFinderBall.ReleasePresentLocationTexture();
		}

		if (inputManager)
		{
			inputManager.EnableGameplayInput(this);
		}

		// Clearing this lets IsAllowedToInteract accept interactions again.
		magicPresentCoroutine = null;
	}

	/// <summary>
	/// Takes about 4 seconds and needs a WizardTentManager that also carries a WizardPresentShower.
	/// It shows and locks the map, and after 1 s pans to the present's adjusted position. After
	/// another 1 s it replaces the shown presents with this one. After a final 2 s it unlocks and
	/// hides the map. Each map call first checks that the canvas still exists.
	/// </summary>
	private IEnumerator ShowAndAddToMap(Guid presentGuid, PlayerController controller)
	{
		if (controller)
		{
			WizardTentManager tentManager = FindObjectOfType<WizardTentManager>();
			
			PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
			if (playerBasedUI && tentManager)
			{
				WizardPresentShower presentShower = tentManager.GetComponent<WizardPresentShower>();
				if (presentShower)
				{
					WizardPresentData presentData = tentManager.GetWizardPresentData();
					UIPlayerBasedMapCanvas mapCanvas = playerBasedUI.GetMapCanvas();
					if (mapCanvas && presentData)
					{
						WizardPresent present = presentData.GetWizardPresent(presentGuid);
						if (present != null)
						{
							if (mapCanvas)
							{
								mapCanvas.ShowMap(this);
								mapCanvas.LockMap(this);
							}
							
							yield return new WaitForSeconds(1f);

							if (mapCanvas)
							{
								mapCanvas.AnimateMove(present.PresentAdjustedPosition);
							}
							
							yield return new WaitForSeconds(1f);

							if (controller)
							{
								presentShower.HideAll(controller);
								presentShower.ShowPresent(presentGuid, controller, true);
							}
							
							yield return new WaitForSeconds(2f);
							
							if (mapCanvas)
							{
								mapCanvas.UnlockMap(this);
								mapCanvas.HideMap(this);
							}
						}
					} 
				}
			}
		}
	}

	private bool IsAllowedToInteract(PlayerController controller)
	{
		// All four conditions must hold: no clip playing, no prompt waiting, no find cutscene
		// running, and this controller not in a cutscene.
		return !animation.isPlaying && !bAwaitingLocalInput && magicPresentCoroutine == null && !UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(controller);
	}
}
