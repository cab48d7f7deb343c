/*
 * Loading overlay that locks shared input, keyed to itself, while it is visible and unlocks it on
 * hide; the IsShowing guards pair each lock with one unlock.
 */
using UnityEngine;

public class UILoadingSaveData : UIElement
{
	public override void Show()
	{
		if (IsShowing())
		{
			return;
		}

		base.Show();

		UnitySingleton<ConstantEventSystem>.Instance.LockInput(this);
	}

	public override void Hide()
	{
		if (IsShowing() == false)
		{
			return;
		}

		base.Hide();

		if (UnitySingleton<ConstantEventSystem>.InstanceExists)
		{
			UnitySingleton<ConstantEventSystem>.Instance.UnlockInput(this);
		}
	}
}
