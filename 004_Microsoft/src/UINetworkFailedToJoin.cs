/*
 * Join-failure notice that is shown and hidden by toggling its GameObject directly, without the
 * base Show or Hide; the OK button dismisses it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UINetworkFailedToJoin : UIElement
{
	public override void Show()
	{
		if (!IsShowing())
		{
			this.gameObject.SetActive(true);
		}
	}

	public override void Hide()
	{
		if (IsShowing())
		{
			this.gameObject.SetActive(false);
		}
	}

	public void OnOkButton_Clicked()
	{
		Hide();
	}
}
