using UnityEngine;

[DisallowMultipleComponent]
public class ChangeCenterOfMass : MonoBehaviour
{
	[SerializeField]
	private Transform centerOfMassTransform;

	private void Awake()
	{
		if (centerOfMassTransform)
		{
			Rigidbody component = GetComponent<Rigidbody>();
			if (component)
			{
				// This uses localPosition, so the marker must be a direct child of this body.
				component.centerOfMass = centerOfMassTransform.localPosition;
			}
		}
		// Removes itself once applied.
		Object.Destroy(this);
	}
}
