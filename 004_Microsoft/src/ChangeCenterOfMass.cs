/*
 * In Awake, sets the Rigidbody's center of mass to a chosen transform's local position, then
 * removes this component.
 */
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
			Rigidbody rigidbody = GetComponent<Rigidbody>();
			if (rigidbody)
			{
				rigidbody.centerOfMass = centerOfMassTransform.localPosition;
			}
		}
		Object.Destroy(this);
	}
}
