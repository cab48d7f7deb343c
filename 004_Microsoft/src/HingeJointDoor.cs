/*
 * Opens or closes a hinge by setting its spring target to one of the joint's angle limits. When
 * the owning WorldDynamicObject is replaced, it passes the door's open state and rotation on to
 * the replacement.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(HingeJoint))]
public class HingeJointDoor : MonoBehaviour
{
    [SerializeField]
    private bool bMinIsOpen;

	private HingeJoint hingeJoint;
	private bool bIsOpen = false;

	private WorldDynamicObject worldDynamicObject;

    //========================================================================================================================
	private void Awake()
	{
		hingeJoint = GetComponent<HingeJoint>();
		worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
		if (worldDynamicObject)
		{
			worldDynamicObject.onReplacement += OnReplacement;
		}
	}

	//========================================================================================================================
	private void OnReplacement(HawkNetworkObject replacementObject)
	{
		var bhv = replacementObject.GetNetworkBehaviour();
		if (bhv)
		{
			HingeJointDoor newDoorHinge = null;
			// The matching door is looked up as a direct child of the replacement with this
			// object's name, falling back to a HingeJointDoor on the replacement's root.
			var newDoor = bhv.transform.Find(gameObject.name);
			if (newDoor)
			{
				newDoorHinge = newDoor.GetComponent<HingeJointDoor>();
			}
			else
			{
				newDoorHinge = bhv.GetComponent<HingeJointDoor>();
			}

			if (newDoorHinge)
			{
				newDoorHinge.SetIsOpen(bIsOpen);
				newDoorHinge.transform.localRotation = transform.localRotation;
			}
		}
	}

    //========================================================================================================================
	public void SetIsOpen(bool bIsOpen)
	{
		// The field stores the requested state before the parameter is inverted below, so
		// IsDoorOpen reports what was asked for.
		this.bIsOpen = bIsOpen;

		if (hingeJoint)
		{
			var spring = hingeJoint.spring;
            var limits = hingeJoint.limits;

            if (!bMinIsOpen)
            {
                // Example: with bMinIsOpen false, SetIsOpen(true) flips the local copy to false,
                // so the target becomes limits.max; with bMinIsOpen true it would be limits.min.
                bIsOpen = !bIsOpen;
            }

			if (bIsOpen)
			{
				spring.targetPosition = limits.min;
			}
			else
			{
				spring.targetPosition = limits.max;
			}

			hingeJoint.spring = spring;
		}
	}

	//========================================================================================================================
	public void Toggle()
	{
		SetIsOpen(!bIsOpen);
	}

	//========================================================================================================================
	public bool IsDoorOpen()
	{
		return bIsOpen;
	}
}
