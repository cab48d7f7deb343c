using UnityEngine;

/// <summary>
/// Simple script that sets the door joint of the van
/// </summary>
[DisallowMultipleComponent]
public class CamperVan : MonoBehaviour
{
    [SerializeField] private HingeJoint doorJoint;

    private bool bOpen;
    
    public void ToggleDoor()
    {
        SetDoorOpen(!bOpen);
    }

    public void SetDoorOpen(bool bOpen)
    {
        this.bOpen = bOpen;
        
        if (doorJoint)
        {
            JointSpring jointSpring = doorJoint.spring;
            // Spring target angle in degrees: 90 opens the door, 0 closes it.
            jointSpring.targetPosition = (bOpen) ? 90f : 0f;
            doorJoint.spring = jointSpring;
        }
    }
}
