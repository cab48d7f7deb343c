using Rewired;


using UnityEngine;

public class UIPlayerBasedCursorBlockerCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private GameObject blocker = null;

	/// <summary>
	/// Only passes the call on; the blocker reacts to the overload that takes the controller type.
	/// </summary>
	protected override void OnLastActiveControllerChanged(Controller controller)
	{
		base.OnLastActiveControllerChanged(controller);
	}

	protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);

		if(blocker)
		{
			// The blocker is active only while a joystick is the last active controller.
			blocker.SetActive(controllerType == ControllerType.Joystick);
		}
	}
}
