/*
 * Joining overlay that moves UI focus to its own control while showing and gives focus back to the
 * earlier selection when hidden; cancelling disconnects the network manager before hiding.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UINetworkJoining : UIElement
{
	[SerializeField] private GameObject selectedGameObject;

	private GameObject previousSelected = null;

	public override void Show()
	{
		if (IsShowing())
		{
			return;
		}

		// Captured before focus moves; otherwise the restore in Hide would point back at this
		// overlay's own control.
		previousSelected = UnitySingleton<ConstantEventSystem>.Instance.GetSelected();
		UnitySingleton<ConstantEventSystem>.Instance.SetSelected(selectedGameObject);

		base.Show();
	}

	public override void Hide()
	{
		if (IsShowing() == false)
		{
			return;
		}

		base.Hide();

		if (previousSelected)
		{
			UnitySingleton<ConstantEventSystem>.Instance.SetSelected(previousSelected);
			previousSelected = null;
		}
	}

	public void OnCancelButton_Clicked()
	{
		WobblyNetworkManager networkManager = WobblyNetworkManager.Instance;
		if (networkManager != null)
		{
			networkManager.Disconnect();
		}

		Hide();
	}
}
