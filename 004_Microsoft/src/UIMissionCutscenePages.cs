/*
 * Drives a multi-page mission cutscene. Show resets to the first page, activates every page, fades
 * the overlay out and starts the FMOD sound event. Each frame, a submit press from the first local
 * player advances one page and cues the sound. After the last page, the overlay fades to full
 * alpha and the fade-finished callback hides the whole cutscene, which stops and releases the
 * sound.
 */
using FMOD.Studio;
using FMODUnity;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class UIMissionCutscenePages : UIElement
{
	[SerializeField]
	[EventRef]
	private string soundEvent = "event:/Cutscenes/Cutscene_Intro_GrannysHouse";

	[SerializeField]
	private UIMissionCutscenePage[] pages;

	[SerializeField]
	private UIImageAlphaFade alphaFader;

	[SerializeField]
	private TextMeshProUGUI promptText;

	[SerializeField]
	private LocalizedString promptLocalizedString;

	/// <summary>
	/// Index of the page that the next submit press advances; it equals pages.Length once every
	/// page is done.
	/// </summary>
	private int currentPageIndex;

	private EventInstance eventInstance;

	protected override void OnEnable()
	{
		base.OnEnable();
		if (alphaFader)
		{
			alphaFader.onAlphaFadeFinished += OnAlphaFadeFinished;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if (alphaFader)
		{
			alphaFader.onAlphaFadeFinished -= OnAlphaFadeFinished;
		}
	}

	/// <summary>
	/// A fade also finishes after Show's fade-out, so the cutscene hides only once the index has
	/// passed the last page.
	/// </summary>
	private void OnAlphaFadeFinished()
	{
		if (pages.Length <= currentPageIndex)
		{
			Hide();
		}
	}

	private void LateUpdate()
	{
		if (pages == null)
		{
			return;
		}
		PlayerController firstLocalPlayerController = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
		if (firstLocalPlayerController == null)
		{
			return;
		}
		PlayerControllerInputManager playerControllerInputManager = firstLocalPlayerController.GetPlayerControllerInputManager();
		if (!playerControllerInputManager || !playerControllerInputManager.IsUIInputEnabled())
		{
			return;
		}
		Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
		if (rewiredPlayer == null)
		{
			return;
		}
		// The prompt is rebuilt every frame from the localized string, with the player's input
		// glyphs substituted in.
		if (promptText)
		{
			TMP_SpriteAsset spriteAsset;
			promptText.text = InputGlyphs.ReplaceActionTextWithGlypths(promptLocalizedString.GetLocalizedString(), rewiredPlayer, out spriteAsset);
			promptText.spriteAsset = spriteAsset;
		}
		if (!rewiredPlayer.GetButtonDown("UISubmit") || pages.Length <= currentPageIndex)
		{
			return;
		}
		UIMissionCutscenePage uIMissionCutscenePage = pages[currentPageIndex];
		if (uIMissionCutscenePage)
		{
			// With 3 pages, the first and second presses hide pages 0 and 1. The third press moves
			// the index to 3 and leaves page 2 visible while the overlay fades in.
			currentPageIndex++;
			if (pages.Length <= currentPageIndex)
			{
				if (alphaFader && !alphaFader.IsRunning())
				{
					alphaFader.SetAlphaFadeState(UIImageAlphaFade.UIImageAlphaFadeState.ToFullAlpha);
				}
				// The final cue is sent before the instance is released and its handle cleared, so
				// the isValid check below skips a second cue.
				if (eventInstance.isValid())
				{
					eventInstance.triggerCue();
					eventInstance.release();
					eventInstance.clearHandle();
				}
			}
			else
			{
				uIMissionCutscenePage.Hide();
			}
			if (eventInstance.isValid())
			{
				eventInstance.triggerCue();
			}
		}
	}

	public override void Show()
	{
		base.Show();
		currentPageIndex = 0;
		if (!eventInstance.isValid() && !string.IsNullOrEmpty(soundEvent))
		{
			eventInstance = RuntimeManager.CreateInstance(soundEvent);
			eventInstance.start();
		}
		if (alphaFader)
		{
			alphaFader.SetAlphaFadeState(UIImageAlphaFade.UIImageAlphaFadeState.ToNoAlpha);
		}
		for (int i = 0; i < pages.Length; i++)
		{
			pages[i].gameObject.SetActive(true);
		}
	}

	public override void Hide()
	{
		base.Hide();
		if (eventInstance.isValid())
		{
			eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
			eventInstance.release();
			eventInstance.clearHandle();
		}
	}

	private void OnDestroy()
	{
		if (eventInstance.isValid())
		{
			eventInstance.stop(STOP_MODE.IMMEDIATE);
			eventInstance.release();
		}
	}
}
