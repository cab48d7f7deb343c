/*
 * Holds one player's job panels and routes show and hide requests to them. Every wrapper skips a
 * panel that isn't assigned. Awake force-shows the two component canvases and hides the info and
 * quit panels, so the player starts with only the component canvases up.
 */
using UnityEngine;

public class UIPlayerBasedJobCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIJobComponentCanvas uIJobComponentCanvas;

	[SerializeField]
	private UIRaceJobComponentCanvas uiRaceJobComponentCanvas;

	[SerializeField]
	private UIJobInfo uIJobInfo;

	[SerializeField]
	private UIJobRequestQuit uIJobRequestQuit;

	protected override void Awake()
	{
		base.Awake();
		uIJobComponentCanvas?.ForceShow();
		uiRaceJobComponentCanvas?.ForceShow();
		// Both popups start hidden even if the scene left them visible.
		ForceHideAllJobUI();
	}

	public void ShowJobInfoUI(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
	{
		if (uIJobInfo)
		{
			// The info element is made visible first and then given the dispensor and the accept
			// and decline callbacks.
			uIJobInfo.Show();
			uIJobInfo.ShowJobInfo(jobDispensor, acceptJobAction, declineJobAction);
		}
	}

	public void HideJobInfoUI()
	{
		if (uIJobInfo)
		{
			uIJobInfo.HideJobInfo();
		}
	}

	public void ShowJobRequestQuit(System.Action<PlayerController> onYesClicked, System.Action<PlayerController> onNoClicked)
	{
		if (uIJobRequestQuit)
		{
			// The callbacks are stored by the quit panel and replace any it held before.
			uIJobRequestQuit.Show(onYesClicked, onNoClicked);
		}
	}

	public void HideJobRequestQuit()
	{
		if (uIJobRequestQuit)
		{
			uIJobRequestQuit.Hide();
		}
	}

	/// <summary>
	/// Called from Awake, and usable at any time to close both job popups together.
	/// </summary>
	public void ForceHideAllJobUI()
	{
		HideJobInfoUI();
		HideJobRequestQuit();
	}

	public UIJobComponentCanvas GetUIJobComponentCanvas()
	{
		return uIJobComponentCanvas;
	}

	public UIRaceJobComponentCanvas GetUIRaceJobComponentCanvas()
	{
		return uiRaceJobComponentCanvas;
	}

	public UIJobInfo GetUIJobInfo()
	{
		return uIJobInfo;
	}
}
