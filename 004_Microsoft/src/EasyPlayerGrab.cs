/*
 * Exposes a grab transform and an enabled flag for easy grabbing, which counts as enabled only
 * when both the serialized flag and the component are enabled.
 */
using ModWobblyLife;
using UnityEngine;

[DisallowMultipleComponent]
public class EasyPlayerGrab : MonoBehaviour, IEasyPlayerGrab, IModEasyPlayerGrab
{
	[SerializeField]
	private bool bEasyGrabEnabled = true;

	[SerializeField]
	private Transform overrideEasyGrabTransform;

	public Transform GetEasyGrabTransform()
	{
		// With no override set, the object's own transform is written into the field and returned
		// on later calls.
		if (!overrideEasyGrabTransform)
		{
			this.overrideEasyGrabTransform = this.transform;
		}
		
		return overrideEasyGrabTransform;
	}

	public bool IsEasyGrabEnabled()
	{
		return this.bEasyGrabEnabled && this.enabled;
	}
}
