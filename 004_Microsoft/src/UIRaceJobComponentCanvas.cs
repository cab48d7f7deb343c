/*
 * Player canvas that hides its race start countdown on Awake and exposes it to callers.
 */
using UnityEngine;

public class UIRaceJobComponentCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIRaceJobComponentJobStartCountdown startCountdown;

	protected override void Awake()
	{
		base.Awake();
		startCountdown?.ForceHide();
	}

	public UIRaceJobComponentJobStartCountdown GetStartCountdown()
	{
		return startCountdown;
	}
}
